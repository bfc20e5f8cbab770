/*
 * Event data carrying one text message, fixed at construction.
 */
using System;

namespace ImprovedSetup.S2Libs
{
    public class AASetupPipeEventArgs : EventArgs
    {
        public AASetupPipeEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}

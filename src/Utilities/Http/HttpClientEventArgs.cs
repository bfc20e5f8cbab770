/*
 * Carries one download progress snapshot: total size when the server sent Content-Length, bytes
 * written so far, and a percentage that is null when the size is unknown.
 */
using System;

namespace ImprovedSetup.Utilities.Http
{
    public class HttpClientEventArgs : EventArgs
    {
        public HttpClientEventArgs(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage)
        {
            TotalFileSize = totalFileSize;
            TotalBytesDownloaded = totalBytesDownloaded;
            ProgressPercentage = progressPercentage;
        }

        public long? TotalFileSize { get; private set; }
        public long TotalBytesDownloaded { get; private set; }
        public double? ProgressPercentage { get; private set; }
    }
}

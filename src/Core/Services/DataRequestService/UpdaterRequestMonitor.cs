/*
 * Runs a background loop that serves one named-pipe client at a time. It accepts only clients
 * whose executable path matches one of two fixed install locations under Program Files, and it
 * turns an encrypted JSON command into events for the setup UI. Start launches
 * UpdaterRequestMonitorMethod on a task with a fresh cancellation source, and Stop cancels that
 * source, which ends a pending connection wait. Each pass of the loop creates a new pipe, reads
 * one line, hands it to Parse, writes back the pipe name, "Done" and an acknowledgement, then
 * tears the pipe down in finally. Parse decrypts Base64 AES data, deserializes JsonSetupCommands
 * and raises the matching events through the Show and Alert helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ImprovedSetup.S2Libs;
using ImprovedSetup.Core.Logger;
using ImprovedSetup.Core.Common.Crypto;

namespace ImprovedSetup.Core.Services.DataRequestService
{
    /// <summary>
    /// Data contract for the decrypted pipe payload. The DataMember names map the hyphenated JSON
    /// keys onto these properties, and a key that is absent leaves its property null, which Parse
    /// treats as no command.
    /// </summary>
    [DataContract]
    public class JsonSetupCommands
    {

        [DataMember(Name = "show-error-message")]
        public string ShowErrorMessage { get; set; }

        [DataMember(Name = "show-restart-required-message")]
        public string ShowRestartRequiredMessage { get; set; }

    }

    /// <summary>
    /// Subscribe to the two events before calling Start, because the events are raised from the
    /// monitor's background task and not from the caller's thread.
    /// </summary>
    internal class UpdaterRequestMonitor
    {
        #region CONSTRUCTORS

        /// <summary>
        /// Start replaces this token source, so cancellation only acts on the source that Start
        /// creates.
        /// </summary>
        public UpdaterRequestMonitor(ILogger logger, Session.Session session)
        {
            Session = session;
            Logger = logger;

            UpdaterRequestMonitorTaskController = new CancellationTokenSource();
            UpdaterRequestMonitorCancellationToken = UpdaterRequestMonitorTaskController.Token;
        }

        #endregion

        #region EVENTS AND DELEGATED METHODS

        /// <summary>
        /// A handler that throws is caught by ShowErrorMessage, which then returns false instead of
        /// letting the exception reach the pipe loop.
        /// </summary>
        public event EventHandler<AASetupPipeEventArgs> ShowErrorMessageRequestReceived;

        public event EventHandler<AASetupPipeEventArgs> ShowRestartRequiredMessageRequestReceived;

        #endregion

        #region ATTRIBUTES

        /// <summary>
        /// Guards Start against launching a second loop and drives the do-while. It is cleared only
        /// when the connection wait throws OperationCanceledException.
        /// </summary>
        private bool m_monitorRunning = false;

        //- Libraries Import
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out UInt32 ClientProcessId);

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Resolved on each call. The two accepted client paths are built under this folder, one
        /// through ProductName with the updater executable and one through ExternalUpdaterDirName
        /// with the external updater executable, both inside CompanyName.
        /// </summary>
        private string ProgramFilesFolder => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        private string AaUpdaterExeName => "JallaTiaUpdater.exe";
        private string ExternalUpdaterExeName => "JallaTiaExternalUpdater.exe";
        private string ProductName => "JallaTia";
        private string ExternalUpdaterDirName => "JallaTiaExternalUpdaterInstallerNew";
        private string CompanyName => "JallaTia";
        /// <summary>
        /// Clients connect to this pipe name, and it is also written as the first line to a
        /// verified client as the opening acknowledgement.
        /// </summary>
        private string AASetupPipeName => "AASetupPipe";

        private string AccessDeniedErrorText => "Access is denied";

        private Session.Session Session { get; set; }
        private Task UpdaterRequestMonitorTask { get; set; }
        private CancellationTokenSource UpdaterRequestMonitorTaskController { get; set; }
        private CancellationToken UpdaterRequestMonitorCancellationToken { get; set; }

        private ILogger Logger { get; set; }

        #endregion

        #region METHODS

        /// <summary>
        /// Reads the process id of the client connected to the server pipe, using the raw handle.
        /// Any exception is logged and yields 0.
        /// </summary>
        public uint GetNamedPipeClientProcId(NamedPipeServerStream pipeServer)
        {
            uint procId = 0;
            try
            {
                GetNamedPipeClientProcessId(pipeServer.SafePipeHandle.DangerousGetHandle(), out procId);
            }
            catch (Exception ex)
            {
                Logger.LogException(this, "GetNamedPipeProcId Exception: ", ex);
                procId = 0;
            }
            return procId;
        }

        /// <summary>
        /// Grants read/write to every authenticated user, so the updater processes can connect, and
        /// full control to the account this process runs under. SetAccessRule replaces any existing
        /// rule for that SID, and AddAccessRule then adds the second rule.
        /// </summary>
        private PipeSecurity CreateSystemIOPipeSecurity()
        {
            PipeSecurity pipeSecurity = new PipeSecurity();
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            pipeSecurity.SetAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            return pipeSecurity;
        }

        /// <summary>
        /// Does nothing while the loop is already running. A new cancellation source is created on
        /// each start, so a restart after Stop does not begin with a token that is already
        /// cancelled.
        /// </summary>
        public void Start()
        {
            if (m_monitorRunning)
                return;

            Logger.LogInformation(this, "Starting updater request monitor...");
            UpdaterRequestMonitorTaskController = new CancellationTokenSource();
            UpdaterRequestMonitorCancellationToken = UpdaterRequestMonitorTaskController.Token;
            // The token is also passed to Task.Run, so a cancellation that happens before the task
            // is scheduled means the loop never runs.
            UpdaterRequestMonitorTask = Task.Run(async () =>
            {
                await UpdaterRequestMonitorMethod(UpdaterRequestMonitorCancellationToken);
            }, UpdaterRequestMonitorCancellationToken);

            m_monitorRunning = true;
        }

        /// <summary>
        /// Only signals cancellation and does not wait. m_monitorRunning stays true until the loop
        /// sees the cancellation in its catch.
        /// </summary>
        public void Stop()
        {
            Logger.LogInformation(this, "Stopping updater request monitor...");

            if (m_monitorRunning)
                UpdaterRequestMonitorTaskController.Cancel();
        }

        /// <summary>
        /// Loops until a cancellation ends the connection wait. Any other exception is logged, the
        /// pipe is torn down, and the next pass builds a new pipe for the next client.
        /// </summary>
        private async Task UpdaterRequestMonitorMethod(CancellationToken cancellationToken)
        {
            Logger.LogInformation(this, "Started updater request monitor");

            do
            {

                //- Setup Pipe
                PipeSecurity pipeSecurity = CreateSystemIOPipeSecurity();
                // Arguments are one server instance at most, message mode, and asynchronous
                // options so that WaitForConnectionAsync can be cancelled, with a 16384-byte input
                // buffer and a 1024-byte output buffer.
                NamedPipeServerStream pipeServer = new NamedPipeServerStream(AASetupPipeName,
                    PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 16384, 1024, pipeSecurity, System.IO.HandleInheritability.Inheritable);

                Logger.LogInformation(this, "Setup Pipe Created");

                // Reader and writer wrap the same pipe and are closed only on the accepted path.
                // The pipe itself is closed in finally.
                StreamReader sr = new StreamReader(pipeServer);
                StreamWriter sw = new StreamWriter(pipeServer);
                try
                {
                    //- Wait for connection
                    await pipeServer.WaitForConnectionAsync(cancellationToken);
                    // The caller is identified by the executable path of the process on the other
                    // end. That path is compared with the two expected paths by exact,
                    // case-sensitive string equality, so a different casing or path form is
                    // rejected.
                    var clientProcId = GetNamedPipeClientProcId(pipeServer);
                    var clientExecutableProposedPathAA = Path.Combine(ProgramFilesFolder, CompanyName, ProductName, AaUpdaterExeName);
                    var clientExecutableProposedPathEU = Path.Combine(ProgramFilesFolder, CompanyName, ExternalUpdaterDirName, ExternalUpdaterExeName);
                    string clientExecutablePath = Process.GetProcessById((int)clientProcId).MainModule.FileName;

                    Logger.LogInformation(this, "Received from " + clientExecutablePath);

                    if (clientExecutablePath.Equals(clientExecutableProposedPathEU) || clientExecutablePath.Equals(clientExecutableProposedPathAA))
                    {
                        // Send pipe open Ack
                        sw.WriteLine(AASetupPipeName);
                        sw.Flush();

                        //- Check pipe message
                        var pipeCommandReceived = sr.ReadLine();
                        // One line is read as the command. If the client closes without sending
                        // anything, ReadLine returns null, and Parse logs an error and answers
                        // "0".
                        var ackToSent = Parse(pipeCommandReceived);

                        //- Send Ack that Setup is done
                        sw.WriteLine("Done");
                        sw.Flush();
                        // The reply order is fixed: first the literal "Done", then Parse's result,
                        // which is "true" when a command was dispatched and "0" otherwise.
                        sw.WriteLine(ackToSent);
                        sw.Flush();

                        //- Close Pipe
                        sw.Close();
                        sr.Close();
                    }
                    else
                    {
                        // A rejected client gets no reply at all; finally disconnects it.
                        Logger.LogError(this, "Pipe broken. Bad protocol.");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Clearing the flag here is the only way the do-while exits.
                    m_monitorRunning = false;
                }
                catch (Exception ex)
                {
                    Logger.LogException(this, "External Updater request monitor exception: ", ex);
                }
                finally
                {
                    // Disconnects only when a client is still attached, then closes the pipe.
                    // Because at most one server instance is allowed, the pipe must be closed
                    // before the next pass creates a new one under the same name.
                    try
                    {
                        if (pipeServer.IsConnected)
                            pipeServer.Disconnect();
                        pipeServer.Close();
                        pipeServer.Dispose();

                        Logger.LogInformation(this, "Pipe Closed");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(this, "External Updater request monitor finally exception: " + ex);
                    }
                }
            } while (m_monitorRunning);
            Logger.LogInformation(this, "External Updater request monitor stopped");
        }

        /// <summary>
        /// Returns "0" for an empty message or when no command was dispatched, and "true" when at
        /// least one was. Base64, decryption or JSON errors propagate to the loop's catch, so in
        /// that case no reply is written.
        /// </summary>
        private string Parse(string pMessage)
        {
            const string Success = "0";
            string ackToSent = Success;

            if (!string.IsNullOrEmpty(pMessage))
            {
                // The message is Base64 of AES ciphertext, and the decrypted bytes are UTF-8 JSON.
                byte[] receivedData = AesCrypto.AesDecrypt(Convert.FromBase64String(pMessage), System.Text.UTF8Encoding.UTF8.GetBytes("AES_KEY_PLACEHOLDER"));
                string receivedDataStr = System.Text.UTF8Encoding.UTF8.GetString(receivedData);
                // Re-encoding the text as UTF-16 still parses, because DataContractJsonSerializer
                // detects the stream's Unicode encoding.
                MemoryStream ms = new MemoryStream(System.Text.UnicodeEncoding.Unicode.GetBytes(receivedDataStr));
                JsonSetupCommands setupCommands = (JsonSetupCommands)new DataContractJsonSerializer(typeof(JsonSetupCommands)).ReadObject(ms);

                Logger.LogInformation(this, "Received and parsing pipe message: " + receivedDataStr);

                // The two commands are checked independently, so one message can raise both
                // events. For example, if the error handler throws but the restart handler
                // succeeds, the answer is still "true".
                if (!string.IsNullOrEmpty(setupCommands.ShowErrorMessage) && ShowErrorMessage(setupCommands.ShowErrorMessage))
                    ackToSent = "true";
                if (!string.IsNullOrEmpty(setupCommands.ShowRestartRequiredMessage) && ShowRestartRequiredMessage(setupCommands.ShowRestartRequiredMessage))
                    ackToSent = "true";
            }
            else
            {
                Logger.LogError(this, "Pipe protocol parsing requested, but no message received!");
            }

            return ackToSent;
        }

        #endregion

        #region SETUP COMMAND METHODS

        /// <summary>
        /// Returns true even when no handler is subscribed, because the null-conditional invoke
        /// then does nothing. It returns false only if a handler throws.
        /// </summary>
        private bool ShowErrorMessage(string errorMessage)
        {
            try
            {
                AlertShowErrorMessageRequestReceived(errorMessage);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(this, "Exception occured while trying to show error message: ", ex);
                return false;
            }
        }

        private bool ShowRestartRequiredMessage(string restartMessage)
        {
            try
            {
                AlertShowRestartRequiredRequestReceived(restartMessage);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(this, "Exception occured while trying to show restart required message: ", ex);
                return false;
            }
        }

        #endregion

        #region Events

        private void AlertShowErrorMessageRequestReceived(string errorMessage)
        {
            ShowErrorMessageRequestReceived?.Invoke(this, new AASetupPipeEventArgs(errorMessage));
        }

        private void AlertShowRestartRequiredRequestReceived(string restartMessage)
        {
            ShowRestartRequiredMessageRequestReceived?.Invoke(this, new AASetupPipeEventArgs(restartMessage));
        }

        #endregion
    }
}

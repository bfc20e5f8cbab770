/*
 * Drives a WPF setup program that either installs the client application fresh or updates an
 * existing installation, showing each step through a view controller. Run first checks for another
 * running copy and for running updaters. CheckCommandLineArguments then picks a path on a
 * thread-pool thread: no argument starts the normal flow, which takes the institution ID from the
 * file name, fetches versioning data from the hub and then installs or checks for updates, while a
 * single -update or -install argument resumes a flow after an elevated relaunch. Installation
 * downloads an MSI, copies it into an administrators-only folder, checks its signer thumbprint and
 * runs msiexec, finishing in the Exited handler. Updates launch an updater executable, then poll
 * for its processes and a registry value while reacting to requests raised by
 * UpdaterRequestMonitor. State passes through static Core.Session.Session properties and a few
 * fields, and worker threads reach the UI through the InvokeInGuiThread helpers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ImprovedSetup.Controllers.Setup;
using ImprovedSetup.Core.Common.CommonTypes.Versioning;
using ImprovedSetup.Core.Common.Wrapper.DataRequest;
using ImprovedSetup.Core.Logger;
using ImprovedSetup.Core.Services.DataRequestService;
using ImprovedSetup.Core.Session;
using ImprovedSetup.Language;
using ImprovedSetup.RegistryAccess;
using ImprovedSetup.RegistryManager;
using ImprovedSetup.S2Libs;
using ImprovedSetup.S2Libs.SystemUtilities;
using ImprovedSetup.UserInterface;
using ImprovedSetup.Utilities.Http;
using Newtonsoft.Json;
using Microsoft.Win32;
using ImprovedSetup.Core.CommonTypes.Logger;
using ImprovedSetup.Core.Common.CommonTypes;
using WpfApplication = System.Windows.Application;

namespace ImprovedSetup
{
    public class SetupContainer
    {
        /// <summary>
        /// Product codes passed to msiexec /x by UninstallUpgradeApp, tried in the order this one,
        /// NewServiceUpdaterProductCode, then OldServiceUpdaterProductCode, moving to the next only
        /// when the previous attempt ended with neither 0 nor 3010.
        /// </summary>
        private const string ServiceUpdaterProductCode = "{F1D62F0B-9AD0-4FF7-9511-12BDF5FD7F9D}";
        private const string OldServiceUpdaterProductCode = "{E464C4CB-3AD1-4C5E-A5F1-415C36C674E6}";
        private const string NewServiceUpdaterProductCode = "{0005F9A1-BD05-4E9C-A882-ED906281B102}";

        /// <summary>
        /// Base of the per-version download URL; BuildJallaTiaClientUrlFromVersioningData appends
        /// the latest version, a slash and AaClientInstallerMsiNameX64.
        /// </summary>
        private const string JallaTiaCdnUrl = "https://files.clientcdn.example/clients/jallatia/win/";
        /// <summary>
        /// Fixed download used instead of the per-version URL when no institution ID was taken from
        /// the file name.
        /// </summary>
        private const string JallaTiaStaticUrlX64 = "https://files.clientcdn.example/clients/jallatia/win/static/jallatia-static-x64.msi";
        /// <summary>
        /// Event log source that CreateLogger writes to only when the normal logger cannot be
        /// created.
        /// </summary>
        private const string AASetupLogSourceName = "AASetup";

        /// <summary>
        /// Local file name used for the static download, and as a fallback when the per-version URL
        /// yields no name after its last slash.
        /// </summary>
        private const string DefaultInstallationFileName = "jallatia-setup.msi";


        // JallaTia client installer file name in cdn
        private const string AaClientInstallerMsiNameX64 = "jallatia-installer-x64.msi";

        // JallaTia client executable name
        private const string AaClientExeName = "JallaTia.exe";

        // JallaTia client process name
        private const string AaClientProcessName = "JallaTia";

        // JallaTia updater executable name
        private const string AaUpdaterExeName = "JallaTiaUpdater.exe";

        // JallaTia updater process name
        private const string AaUpdaterProcessName = "JallaTiaUpdater";

        /// <summary>
        /// Checked alongside AaUpdaterProcessName to decide whether an update is already running;
        /// it is also the process that CheckExternalUpdaterSuccess watches and
        /// KillAndUninstallExternalUpdater kills.
        /// </summary>
        private const string AaExternalUpdaterProcessName = "JallaTiaExternalUpdater";

        /// <summary>
        /// Registry value of DisableUpdateChecks that blocks an otherwise available update in
        /// CheckForUpdate; any other value, or no value, leaves updates allowed.
        /// </summary>
        private const string EnabledOption = "1";

        /// <summary>
        /// Passed to the updater together with this process ID, giving an argument such as
        /// /SetupPid=4242.
        /// </summary>
        private const string SetupArgSwitch = "/SetupPid";
        private const LogLevelType DEFAULT_LOG_LEVEL = LogLevelType.Information;
        /// <summary>
        /// Raised by CheckUpdaterSuccess once no updater process remains; its handler carries on in
        /// the same thread by waiting for the external updater.
        /// </summary>
        public event EventHandler UpdaterSuccessfullyClosed;

        /// <summary>
        /// Returned by UninstallUpgradeApp when the last uninstall attempt fails or anything
        /// throws.
        /// </summary>
        public const int ProcessFailed = -101;
        /// <summary>
        /// Raised by AlertVersioningDataAquired; the container subscribes to its own event in
        /// AttachHandlers, so the setup flow continues in OnVersioningDataAquired.
        /// </summary>
        public event EventHandler<VersioningDataAquiredEventArgs> VersioningDataAquired;
        public event EventHandler UpdateSuccessful;

        public SetupWindow SetupWindow { get; private set; }

        /// <summary>
        /// Dispatcher of the thread that ran the constructor; the InvokeInGuiThread helpers compare
        /// against it to decide whether to run inline or queue.
        /// </summary>
        private readonly Dispatcher guiThreadDispatcher;

        /// <summary>
        /// Times the external updater wait; the updater request handlers stop it too, which freezes
        /// the elapsed time once a message arrives.
        /// </summary>
        private Stopwatch externalUpdaterTimer;
        private FileStream FileLock;
        /// <summary>
        /// Set by the updater request handlers and polled by both updater wait loops, which return
        /// early once it is true.
        /// </summary>
        private bool isUpdaterResponseReceived = false;

        private SetupViewController Controller { get; set; }

        private ILogger Logger { get; set; }

        public LogLevelType? LogLevel { get; set; }

        private LanguageData LanguageData { get; }

        private Core.Session.Session Session { get; set; }

        /// <summary>
        /// Created in CheckUpdaterSuccess and stopped by whichever wait loop ends;
        /// CheckExternalUpdaterSuccess stops it as well and depends on it having been created
        /// there.
        /// </summary>
        private UpdaterRequestMonitor UpdaterRequestMonitor { get; set; }

        /// <summary>
        /// Kept so that OnInstallationComplete can read the msiexec exit code when the Exited event
        /// fires.
        /// </summary>
        private Process InstallProcess { get; set; }


        /// <summary>
        /// Builds the logger, session, window and controller, shows the window and subscribes the
        /// handlers. It must run on the GUI thread, because the dispatcher is captured here and the
        /// window is created and shown here. Any exception is logged and switches the view to the
        /// error state.
        /// </summary>
        public SetupContainer()
        {
            try
            {
                Logger = CreateLogger();
                if (!LogLevel.HasValue)
                {
                    LogLevel = DEFAULT_LOG_LEVEL;
                }

                Logger.LogInformation(this, "Starting JallaTia Setup...");
                guiThreadDispatcher = Dispatcher.CurrentDispatcher;

                // Create Views
                LanguageData = new LanguageData();
                // The session is built from the raw process arguments; later code treats a null
                // CommandLineArguments as a normal start and a single argument as an elevated
                // relaunch.
                Session = new Core.Session.Session(App.Args);

                SetupWindow = new SetupWindow();

                // Create Controllers.
                Controller = new SetupViewController(LanguageData, Logger);
                Controller.SetSetupViewVisibility(true);

                // Set the DataContext for each view.
                SetupWindow.GetSetupView(nameof(SetupView)).DataContext = Controller;

                SetupWindow.Show();

                // Handlers are attached last, after the controller and window exist, because
                // AttachHandlers subscribes to events on both.
                AttachHandlers();
            }
            catch(Exception ex)
            {
                Logger.LogException(this, "Exception occured during Initialization", ex);

                InvokeInGuiThread(Controller.SetErrorState);
            }
        }

        /// <summary>
        /// Needs a constructor that succeeded, since it uses Logger, Session and Controller
        /// directly. It only checks for other copies and for running updaters and then hands off;
        /// the real work continues on the thread-pool task started by CheckCommandLineArguments.
        /// </summary>
        public void Run()
        {
            // The callback registered here stays in effect for the hub and download requests until
            // CloseSetup removes it.
            IgnoreCertificateErrorsHandler.AddServerCertificateValidationCallback();
            // Held open until CloseSetup; with FileShare.Read other processes can still read this
            // executable but cannot write to it or delete it while setup runs.
            FileLock = File.Open(Assembly.GetExecutingAssembly().Location, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Builds a log string of the arguments, each preceded by a space, for example "
            // -install;version=;".
            string CommandLineOption = string.Empty;
            if (App.Args != null && App.Args.Length > 0)
            {
                foreach (string commandElement in App.Args)
                {
                    CommandLineOption += " " + commandElement;
                }
            }

            Logger.LogInformation(this, "Setup started with command line arguements: " + CommandLineOption);

            string thisProcessName = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // Only a plain start is checked for a second copy; an elevated relaunch carries an
            // argument and starts while the copy that launched it may still be running, so it must
            // not be refused here.
            if(Session.CommandLineArguments == null)
            {
                if (CheckMultipleInstances(thisProcessName))
                {
                    Logger.LogError(this, "Another instance of setup is running. Setup will exit.");
                    WpfApplication.Current.Shutdown();
                    return;
                }
            }

            Logger.LogInformation(this, "File Locked: " + FileLock.Name);

            InvokeInGuiThread(Controller.SetCheckingJallaTiaStatusState);

            // A running updater means an update is already in progress, so setup only shows that
            // state and never looks at the arguments.
            if (CheckProcessesRunning(AaExternalUpdaterProcessName) || CheckProcessesRunning(AaUpdaterProcessName))
            {
                Logger.LogError(this, "Updater is already running. Improved Setup will exit.");
                InvokeInGuiThread(Controller.SetUpdateAlreadyInProgressState);
            }
            else
            {
                CheckCommandLineArguments();
            }
        }

        /// <summary>
        /// Returns the normal logger, or null after writing the failure to the Windows event log;
        /// if writing the event log entry fails as well, that second exception is rethrown to the
        /// constructor.
        /// </summary>
        private static ILogger CreateLogger()
        {
            try
            {
                return Core.Logger.WindowsLogger.LoggerFactory.Create();
            }
            catch (Exception e)
            {
                try
                {
                    EventLog.WriteEntry(AASetupLogSourceName, "Exception occured while trying to create logger: " + e, EventLogEntryType.Error);
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                return null;
            }
        }

        /// <summary>
        /// Fills the static institution ID and installed version on the calling thread, then
        /// chooses the flow on a thread-pool thread so the GUI stays responsive. Exceptions inside
        /// the task are only logged, leaving the view in whatever state it last had.
        /// </summary>
        private void CheckCommandLineArguments()
        {
            Core.Session.Session.InstitutionID = GetInstitutionIdFromFileName();
            Core.Session.Session.CurrentInstalledVersion = CheckJallaTiaInstalledVersion();
            Task.Run(async () =>
            {
                try
                {
                    if (Session.CommandLineArguments == null)
                    {
                        await BeginSetupProcedure();
                    }
                    else if (Session.CommandLineArguments.Length == 1)
                    {
                        // Update arguments are tested first; an argument matching neither pattern,
                        // or more than one argument, leads to the error state.
                        if (IsValidUpdateArgs())
                        {
                            GetLatestVersionAndBaseUrlFromArgs();
                            // The version and base URL come from the copy that launched this one;
                            // ContinueUpdateWithAdminPrivileges then runs synchronously on this
                            // task.
                            ContinueUpdateWithAdminPrivileges();
                        }
                        else if (IsValidInstallArgs())
                        {
                            GetLatestVersionFromArgs();
                            await ContinueInstallationWithAdminPrivileges();
                        }
                        else
                        {
                            Logger.LogError(this, "Incorrect commandline arguments were given to the setup");
                            InvokeInGuiThread(Controller.SetErrorState);
                        }
                    }
                    else
                    {
                        Logger.LogError(this, "Incorrect commandline arguments were given to the setup. More than one argument given");
                        InvokeInGuiThread(Controller.SetErrorState);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(this, "An exception occured: ", ex);
                }
            });
        }

        /// <summary>
        /// Accepts a single argument such as -update;version=1.2.3;baseurl=X; where the version has
        /// three or four dot-separated groups of one to four digits, the base URL contains no
        /// whitespace and the string ends with a semicolon.
        /// </summary>
        private bool IsValidUpdateArgs()
        {
            Regex argsRegex = new Regex(@"^(\-update\;version\=)\d{1,4}\.\d{1,4}\.\d{1,4}(\.\d{1,4})?\;baseurl\=\S+\;$"); //-update;version=x.x.x.x;baseurl=url;
            return argsRegex.IsMatch(Session.CommandLineArguments[0]);
        }

        private bool IsValidInstallArgs()
        {
            Regex argsRegex = new Regex(@"^(\-install\;version\=)(\d{1,4}\.\d{1,4}\.\d{1,4}(\.\d{1,4})?)?\;$"); //-install;version=x.x.x.x;
            return argsRegex.IsMatch(Session.CommandLineArguments[0]);
        }

        /// <summary>
        /// Relies on IsValidUpdateArgs having matched. Splitting -update;version=1.2.3;baseurl=X;
        /// on semicolons gives -update, version=1.2.3, baseurl=X and an empty tail; the text after
        /// the first equals sign in parts 1 and 2 becomes LatestVersion 1.2.3 and NewBaseURL X.
        /// </summary>
        private void GetLatestVersionAndBaseUrlFromArgs()
        {
            string[] versionAndBaseUrl = Session.CommandLineArguments[0].Split(';');
            string newVersion = versionAndBaseUrl[1].Substring(versionAndBaseUrl[1].IndexOf("=") + 1);
            Core.Session.Session.NewBaseURL = versionAndBaseUrl[2].Substring(versionAndBaseUrl[2].IndexOf("=") + 1);
            Core.Session.Session.LatestVersion = newVersion;
        }

        /// <summary>
        /// For -install;version=; this sets LatestVersion to an empty string, which
        /// BuildJallaTiaClientUrlFromVersioningData then places straight into the download URL.
        /// </summary>
        private void GetLatestVersionFromArgs()
        {
            string[] versionAndBaseUrl = Session.CommandLineArguments[0].Split(';');
            string newVersion = versionAndBaseUrl[1].Substring(versionAndBaseUrl[1].IndexOf("=") + 1);
            Core.Session.Session.LatestVersion = newVersion;
        }

        /*
         * Checks the installation status of JallaTia
         * If JallaTia is installed, than the Update Procedure is commenced
         * If JallaTia is not installed, then the Fresh Installation Procedure is commenced
         */
        private async Task CheckJallaTiaInstallationStatus()
        {
            try
            {
                if (!string.IsNullOrEmpty(Core.Session.Session.CurrentInstalledVersion))
                {
                    // The update check runs synchronously on this thread and reads
                    // Session.UpgradeResponse, which OnVersioningDataAquired fills from the hub
                    // response.
                    CheckForUpdate();
                }
                else
                {
                    // DownloadAndInstallJallaTia relaunches setup elevated when the process is not
                    // already elevated.
                    await DownloadAndInstallJallaTia();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(this, "Exception occured: ", ex);
                InvokeInGuiThread(Controller.SetErrorState);
            }
        }

        /// <summary>
        /// Starts the request monitor, then polls every 500 ms for updater processes until none
        /// remain, a request from the updater arrives or ten minutes pass. Only the first case
        /// raises UpdaterSuccessfullyClosed, which hands over to CheckExternalUpdaterSuccess with
        /// the monitor still running. It blocks its thread, so it runs on the thread-pool task
        /// started by StartUpdater.
        /// </summary>
        private void CheckUpdaterSuccess()
        {
            try
            {
                UpdaterRequestMonitor = new UpdaterRequestMonitor(Logger, Session);
                UpdaterRequestMonitor.ShowErrorMessageRequestReceived += OnShowErrorMessageRequestReceived;
                UpdaterRequestMonitor.ShowRestartRequiredMessageRequestReceived += OnShowRestartRequiredMessageRequestReceived;
                UpdaterRequestMonitor.Start();
                Stopwatch updaterTimer = new Stopwatch();
                updaterTimer.Start();
                // If the updater has not appeared yet, this array is empty, the loop is skipped
                // and the flow moves straight on to the external updater check.
                Process[] updaterPrc = Process.GetProcessesByName(AaUpdaterProcessName);

                Logger.LogInformation(this, "Waiting for Updater to complete its course...");
                while (updaterPrc.Length > 0)
                {
                    // A request from the updater means a handler has already shown the error or
                    // restart message, so no further state is set here.
                    if(isUpdaterResponseReceived)
                    {
                        UpdaterRequestMonitor.Stop();
                        return;
                    }

                    // On timeout the window is brought back, both updaters are killed and the
                    // external one is uninstalled before the error state is shown.
                    if (updaterTimer.Elapsed.TotalMinutes >= 10)
                    {
                        updaterTimer.Stop();
                        Logger.LogError(this, "Updater timeout occured. Update failed.");
                        InvokeInGuiThread(SetupWindow.Show);
                        InvokeInGuiThread(() => SetupWindow.Topmost = true);
                        InvokeInGuiThread(Controller.SetSetupViewVisibility, true);
                        InvokeInGuiThread(Controller.SetUpdatingState);
                        KillUpdater();
                        InvokeInGuiThread(Controller.SetUpdateErrorState);
                        return;
                    }

                    Thread.Sleep(500);
                    updaterPrc = Process.GetProcessesByName(AaUpdaterProcessName);
                }

                updaterTimer.Stop();
                UpdaterSuccessfullyClosed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                InvokeInGuiThread(SetupWindow.Show);
                InvokeInGuiThread(() => SetupWindow.Topmost = true);
                InvokeInGuiThread(Controller.SetSetupViewVisibility, true);
                InvokeInGuiThread(Controller.SetUpdatingState);
                KillUpdater();
                Logger.LogException(this, "AA Updater failed. Exception occured: ", e);
                InvokeInGuiThread(Controller.SetUpdateErrorState);
            }
        }

        /// <summary>
        /// Treats the external updater as active while its version value exists in the registry,
        /// polling every 100 ms. The wait ends early on an updater request, and after ten minutes
        /// the external updater is killed and uninstalled. A normal end shows the window and checks
        /// the installed version through CheckUpdateSuccess, while a timeout shows the update error
        /// state.
        /// </summary>
        private void CheckExternalUpdaterSuccess()
        {
            try
            {
                externalUpdaterTimer = new Stopwatch();
                externalUpdaterTimer.Start();
                // Cleared so that a request handled before this wait does not end it at once.
                isUpdaterResponseReceived = false;
                Process[] externalUpdaterProcess = Process.GetProcessesByName(AaExternalUpdaterProcessName);
                string externalUpdaterVersion = RegistryReader.ReadFromRegistry(RegistryAccess.RegistryConstants.ElmerixRegistryRoot, RegistryAccess.RegistryConstants.ExternalUpdaterVersion);

                Logger.LogInformation(this, "Waiting for External Updater to complete its course...");
                // If the registry value is already absent, the loop never runs, the elapsed time
                // stays under ten minutes and the update result is checked straight away.
                while (!string.IsNullOrEmpty(externalUpdaterVersion))
                {
                    // While the value remains but the external updater process is gone and the
                    // window is hidden, so that there is no main window handle, the window is
                    // shown in the updating state and the wait continues.
                    if (Process.GetProcessesByName(AaExternalUpdaterProcessName).Length < 1 && Process.GetCurrentProcess().MainWindowHandle == IntPtr.Zero)
                    {
                        InvokeInGuiThread(SetupWindow.Show);
                        InvokeInGuiThread(() => SetupWindow.Topmost = true);
                        InvokeInGuiThread(Controller.SetSetupViewVisibility, true);
                        InvokeInGuiThread(Controller.SetUpdatingState);

                    }

                    if (isUpdaterResponseReceived)
                    {
                        UpdaterRequestMonitor.Stop();
                        return;
                    }

                    // A timer stopped by a request handler no longer advances, so only a wait with
                    // no request can reach this timeout.
                    if (externalUpdaterTimer.Elapsed.TotalMinutes >= 10)
                    {
                        externalUpdaterTimer.Stop();
                        Logger.LogError(this, "External Updater timeout occured. External Updater failed to install JallaTia.");
                        KillAndUninstallExternalUpdater();
                        externalUpdaterVersion = RegistryReader.ReadFromRegistry(RegistryAccess.RegistryConstants.ElmerixRegistryRoot, RegistryAccess.RegistryConstants.ExternalUpdaterVersion);
                        // Both branches leave the loop; the second registry read only decides
                        // which message is logged.
                        if (string.IsNullOrEmpty(externalUpdaterVersion))
                        {
                            Logger.LogInformation(this, "External Updater was forcefully uninstalled.");
                            break;
                        }
                        else
                        {
                            Logger.LogError(this, "Failed to uninstall External Updater.");
                            break;
                        }
                    }

                    Thread.Sleep(100);
                    externalUpdaterVersion = RegistryReader.ReadFromRegistry(RegistryAccess.RegistryConstants.ElmerixRegistryRoot, RegistryAccess.RegistryConstants.ExternalUpdaterVersion);
                }

                // The monitor is stopped here as well as on the early return, since
                // CheckUpdaterSuccess left it running.
                externalUpdaterTimer.Stop();
                UpdaterRequestMonitor.Stop();
                InvokeInGuiThread(SetupWindow.Show);
                InvokeInGuiThread(() => SetupWindow.Topmost = true);
                InvokeInGuiThread(Controller.SetSetupViewVisibility, true);
                InvokeInGuiThread(Controller.SetUpdatingState);

                // The elapsed time tells the two ways out of the loop apart: the break after the
                // timeout leaves it at ten minutes or more, while the registry value disappearing
                // in time leaves it below.
                if (externalUpdaterTimer.Elapsed.TotalMinutes < 10)
                {
                    Logger.LogInformation(this, "External Updater completed its course and was successfully uninstalled.");
                    CheckUpdateSuccess();
                }
                else
                {
                    InvokeInGuiThread(Controller.SetUpdateErrorState);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "Exception caught while checking external updater success: ", e);
                InvokeInGuiThread(Controller.SetUpdateErrorState);
            }
        }

        /// <summary>
        /// Reads the version now recorded in the registry and counts the update as successful only
        /// if it is strictly greater than CurrentInstalledVersion, compared as System.Version. For
        /// example 2.1.0 to 2.2.0 succeeds, while 2.1.0 to 2.1.0 shows the update error. A missing
        /// new version, or either string that Version cannot parse, also ends in the update error
        /// state.
        /// </summary>
        private void CheckUpdateSuccess()
        {
            try
            {
                Logger.LogInformation(this, "Checking if Update Process was successful");

                Core.Session.Session.NewInstalledVersion = RegistryReader.ReadFromRegistry(RegistryAccess.RegistryConstants.ElmerixRegistryRoot, RegistryAccess.RegistryConstants.Version);
                // convert strings to version
                Version previousVersion = new Version(Core.Session.Session.CurrentInstalledVersion);

                Logger.LogInformation(this, "Previously installed AppsAnywere verison was: " + Core.Session.Session.CurrentInstalledVersion);

                // if new version is not null or empty
                if (!string.IsNullOrEmpty(Core.Session.Session.NewInstalledVersion))
                {
                    Logger.LogInformation(this, "New JallaTia version after update is: " + Core.Session.Session.NewInstalledVersion);
                    // if new version is higher than previous version
                    if (new Version(Core.Session.Session.NewInstalledVersion) > previousVersion)
                    {
                        Logger.LogInformation(this, "Update was successful");
                        UpdateSuccessful?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        Logger.LogError(this, "JallaTia verison did not change after the update.");
                        InvokeInGuiThread(Controller.SetUpdateErrorState);
                    }
                }
                else
                {
                    Logger.LogError(this, "No AppsAnyhwere installation found after update.");
                    InvokeInGuiThread(Controller.SetUpdateErrorState);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "Exception caught while checking udpate success: ", e);
                InvokeInGuiThread(Controller.SetUpdateErrorState);
            }
        }

        /// <summary>
        /// Kills every updater process, then kills and uninstalls the external updater. An
        /// exception from one Kill skips the remaining kills and the uninstall, and it is only
        /// logged.
        /// </summary>
        private void KillUpdater()
        {
            try
            {
                Logger.LogInformation(this, "Killing Updater");
                var updaterProcess = Process.GetProcessesByName(AaUpdaterProcessName);
                foreach (var currentProcess in updaterProcess)
                {
                    currentProcess.Kill();
                }

                KillAndUninstallExternalUpdater();
            }
            catch (Exception e)
            {
                Logger.LogException(this, "Exception caught while trying to kill updater: ", e);
            }
        }

        /// <summary>
        /// The window is shown in the updating state before UninstallUpgradeApp, which blocks until
        /// each msiexec run has finished.
        /// </summary>
        private void KillAndUninstallExternalUpdater()
        {
            try
            {
                Logger.LogInformation(this, "Killing External Updater");
                var externalUpdaterProcess = Process.GetProcessesByName(AaExternalUpdaterProcessName);
                foreach (var currentProcess in externalUpdaterProcess)
                {
                    currentProcess.Kill();
                }
                InvokeInGuiThread(SetupWindow.Show);
                InvokeInGuiThread(() => SetupWindow.Topmost = true);
                InvokeInGuiThread(Controller.SetSetupViewVisibility, true);
                InvokeInGuiThread(Controller.SetUpdatingState);
                UninstallUpgradeApp();
            }
            catch (Exception e)
            {
                Logger.LogException(this, "Exception caught while trying to kill and uninstall External Updater: ", e);
            }
        }

        /// <summary>
        /// Runs msiexec /x silently and without restart for up to three product codes in turn,
        /// waiting for each run. Exit codes 0 and 3010 count as success and stop the sequence.
        /// Returns ProcessFailed if the last attempt still fails or anything throws;
        /// KillAndUninstallExternalUpdater discards the result.
        /// </summary>
        private int UninstallUpgradeApp()
        {
            try
            {
                Logger.LogInformation(this, "Started uninstalling External Updater.");
                Process uninstallProcess = new Process();
                uninstallProcess.StartInfo.FileName = @"msiexec.exe";
                uninstallProcess.StartInfo.Arguments = @"/x " + ServiceUpdaterProductCode + @" /qn /norestart";
                uninstallProcess.Start();
                uninstallProcess.WaitForExit();

                int exitCodeValue = uninstallProcess.ExitCode;
                // For example, if the first code ends with any other exit code, the second is
                // tried; if that one returns 0, the next switch takes its success case and the
                // third code is never attempted.
                switch (exitCodeValue)
                {
                    case 0:
                        break;
                    case 3010:
                        break;
                    default:
                        Process newServiceUpdaterUninstallProcess = new Process()
                        {
                            StartInfo =
                            {
                                FileName = @"msiexec.exe",
                                Arguments = @"/x " + NewServiceUpdaterProductCode + @" /qn /norestart"
                            }
                        };
                        newServiceUpdaterUninstallProcess.Start();
                        newServiceUpdaterUninstallProcess.WaitForExit();
                        exitCodeValue = newServiceUpdaterUninstallProcess.ExitCode;
                        break;
                }

                switch (exitCodeValue)
                {
                    case 0:
                        break;
                    case 3010:
                        break;
                    default:
                        Process oldServiceUpdaterUninstallProcess = new Process()
                        {
                            StartInfo =
                            {
                                FileName = @"msiexec.exe",
                                Arguments = @"/x " + OldServiceUpdaterProductCode + @" /qn /norestart"
                            }
                        };
                        oldServiceUpdaterUninstallProcess.Start();
                        oldServiceUpdaterUninstallProcess.WaitForExit();
                        exitCodeValue = oldServiceUpdaterUninstallProcess.ExitCode;
                        break;
                }

                Logger.LogInformation(this, "Uninstall exit code is: " + exitCodeValue.ToString());
                switch (exitCodeValue)
                {
                    case 0:
                        return uninstallProcess.ExitCode;

                    case 3010:
                        return uninstallProcess.ExitCode;

                    default:
                        Logger.LogError(this, "Uninstalling External Updater was unsuccessful.");
                        return ProcessFailed;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "Exception caught while trying to uninstall External Updater: ", e);
                return ProcessFailed;
            }
        }

        /// <summary>
        /// Returns the registry version value unchanged; null or empty means no installation was
        /// found, which later selects a fresh installation over the update check.
        /// </summary>
        private string CheckJallaTiaInstalledVersion()
        {
            Logger.LogInformation(this, "Checking if JallaTia is already installed on the system...");

            string jallaTiaClientInstalledVersion = RegistryReader.ReadFromRegistry(RegistryAccess.RegistryConstants.ElmerixRegistryRoot, RegistryAccess.RegistryConstants.Version);

            Logger.LogInformation(this, "Currently installed AppsAnywher verison is: " + jallaTiaClientInstalledVersion);

            if (string.IsNullOrEmpty(jallaTiaClientInstalledVersion))
            {
                Logger.LogInformation(this, "No JallaTia installation found.");
            }
            else
            {
                Logger.LogInformation(this, "JallaTia is already installed on the system.");
            }

            return jallaTiaClientInstalledVersion;
        }

        /// <summary>
        /// Asks the hub for versioning data. A null wrapper, or a missing response while the
        /// institution ID is known, shows an error chosen from Session.ConnectivityErrorType; any
        /// other result is passed on through VersioningDataAquired. skipLauncherInstaller is only
        /// copied into the event arguments.
        /// </summary>
        private async Task GetVersioningData(bool skipLauncherInstaller)
        {
            try
            {
                var hubClient = new HubHttpClient(Logger, Session);
                var upgradeResponseWrapper = await hubClient.GetVersioningData();
                // A wrapper whose InstitutionIdExists is false still takes the else branch, and
                // the event then carries IgnoreFailure.
                if(upgradeResponseWrapper == null || (upgradeResponseWrapper.InstitutionIdExists && upgradeResponseWrapper.Response == null))
                {
                    switch (Session.ConnectivityErrorType)
                    {
                        case Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.NoConnection:
                            InvokeInGuiThread(Controller.SetServerConnectionErrorState);
                            break;

                        case Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.ConnectionLost:
                            InvokeInGuiThread(Controller.SetServerConnectionLostErrorState);
                            break;

                        case Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.InvalidInstituitonId:
                            InvokeInGuiThread(Controller.SetMissingInstitutionIdErrorState);
                            break;

                        default:
                            InvokeInGuiThread(Controller.SetServerConnectionErrorState);
                            break;
                    }
                }
                else
                {
                    AlertVersioningDataAquired(upgradeResponseWrapper.Response, upgradeResponseWrapper.InstitutionIdExists, skipLauncherInstaller);
                }
            }
            catch(Exception ex)
            {
                Logger.LogException(this, "Exception caught while getting versioning data: ", ex);
                InvokeInGuiThread(Controller.SetServerConnectionErrorState);
            }
        }

        /// <summary>
        /// Takes the institution ID from the text between square brackets in this executable's name
        /// and also stores that name in Session.ThisFileName. The name needs exactly one [ and one
        /// ], with [ first: setup[abc123] gives abc123, setup[] gives an empty string, and setup or
        /// setup]x[ give null. BeginSetupProcedure treats null as no ID and an empty string as an
        /// error.
        /// </summary>
        private string GetInstitutionIdFromFileName()
        {
            string institutionId = null;
            try
            {
                Core.Session.Session.ThisFileName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
                Logger.LogInformation(this, "Current file name is: " + Core.Session.Session.ThisFileName + ".exe");

                if (Core.Session.Session.ThisFileName.Where(f => f == '[').Count() == 1 && Core.Session.Session.ThisFileName.Where(f => f == ']').Count() == 1)
                {
                    if (Regex.IsMatch(Core.Session.Session.ThisFileName, @"^[\S\s]*\[[^\]]*\][\S\s]*$"))
                    {
                        int startIndex = Core.Session.Session.ThisFileName.IndexOf('[') + 1;
                        int length = Core.Session.Session.ThisFileName.IndexOf(']') - startIndex;
                        institutionId = Core.Session.Session.ThisFileName.Substring(startIndex, length);
                        Logger.LogInformation(this, "Institution ID extracted from file name: " + institutionId);
                    }
                    else
                    {
                        Logger.LogWarning(this, "Could not extract instition ID from the file name");
                    }
                }
                else
                {
                    Logger.LogWarning(this, "Could not extract instition ID from the file name");
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "An exception occured while extracting Institution ID from file name: ", e);
                institutionId = null;
            }

            return institutionId;
        }

        /// <summary>
        /// Needs an institution ID and versioning data from OnVersioningDataAquired. Missing
        /// AppManager data, no MinimumVersion, an installed version at or above the minimum, or no
        /// 64-bit link all end in the up-to-date state; only the link's presence is checked here.
        /// If updates are disabled in the registry, that state is shown instead; otherwise the
        /// update proceeds.
        /// </summary>
        private void CheckForUpdate()
        {
            JsonUpgradeAppData appManager = null;
            try
            {
                if (!string.IsNullOrEmpty(Core.Session.Session.InstitutionID))
                {
                    try
                    {
                        // Any exception from this property chain, such as a NullReferenceException
                        // when UpgradeResponse is null, is logged and handled like missing data.
                        appManager = Session.UpgradeResponse.ResponseData.AppManager;
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(this, "Exception caught while trying to get AA client version from upgrade response: ", e);
                    }

                    if (appManager == null)
                    {
                        Logger.LogWarning(this, "Versioning data for the JallaTia Client is null.");
                        InvokeInGuiThread(Controller.SetAlreadyUpToDateState);
                        return;
                    }

                    // A version string that cannot be parsed throws here, and the outer catch
                    // turns that into the update error state.
                    bool isNewVersionAvailable = CheckAppManagerPackageVersion(appManager.MinimumVersion);
                    if (isNewVersionAvailable)
                    {
                        if(string.IsNullOrEmpty(appManager.Links.Link64))
                        {
                            Logger.LogWarning(this, "No downlaod URL found for JallaTia");
                            InvokeInGuiThread(Controller.SetAlreadyUpToDateState);
                            return;
                        }
                        string disableUpdatesOption = RegistryReader.ReadFromRegistry(RegistryAccess.RegistryConstants.ElmerixRegistryRoot, RegistryAccess.RegistryConstants.DisableUpdateChecks);
                        if (!string.IsNullOrEmpty(disableUpdatesOption) && disableUpdatesOption.Equals(EnabledOption))
                        {
                            Logger.LogError(this, "Update is available but updates are disabled in the registry");
                            InvokeInGuiThread(Controller.SetUpdateAvailableButDisabledState);
                            return;
                        }

                        ContinueUpdateWithAdminPrivileges();
                    }
                    else
                    {
                        InvokeInGuiThread(Controller.SetAlreadyUpToDateState);
                        return;
                    }
                }
                else
                {
                    InvokeInGuiThread(Controller.SetMissingInstitutionIdErrorState);
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "An exception occured while trying to update JallaTia: ", e);
                InvokeInGuiThread(Controller.SetUpdateErrorState);
            }
        }

        /// <summary>
        /// Sets SetupState to Updating first, because RestartSetupAsAdministrator builds its
        /// relaunch argument from it. Does nothing but show a state if either updater is running.
        /// When elevated it saves the institution ID and base URL and starts the updater; otherwise
        /// it relaunches setup elevated with an -update argument, and the new copy comes back here
        /// through GetLatestVersionAndBaseUrlFromArgs.
        /// </summary>
        private void ContinueUpdateWithAdminPrivileges()
        {
            Session.SetupState = Core.Common.CommonTypes.SetupState.SetupState.Updating;

            if (!CheckProcessesRunning(AaExternalUpdaterProcessName) && !CheckProcessesRunning(AaUpdaterProcessName))
            {
                if (IsRunningWithAdminPrivileges())
                {
                    // Both values come from the static session; after an elevated relaunch,
                    // NewBaseURL was taken from the -update argument.
                    SaveInstitutionIdAndBaseUrlInRegistry(Core.Session.Session.InstitutionID, Core.Session.Session.NewBaseURL);
                    Logger.LogInformation(this, "Running Updater");
                    InvokeInGuiThread(Controller.SetRunningUpdaterState);
                    StartUpdater();
                }
                else
                {
                    RestartSetupAsAdministrator();
                }
            }
            else
            {
                Logger.LogWarning(this, "Updater is already running. Setup is exiting");
                InvokeInGuiThread(Controller.SetUpdateAlreadyInProgressState);
            }
        }

        /// <summary>
        /// Entry point for an -install relaunch; DownloadAndInstallJallaTia checks elevation again
        /// before downloading.
        /// </summary>
        private async Task ContinueInstallationWithAdminPrivileges()
        {
            Logger.LogInformation(this, "Begin fresh installation of JallaTia");
            await DownloadAndInstallJallaTia();
        }

        /// <summary>
        /// Starts this executable again with the runas verb, which needs UseShellExecute and brings
        /// up the elevation prompt, then shuts the current application down on the GUI thread. The
        /// argument is rebuilt from SetupState and the static session values in the format that
        /// IsValidUpdateArgs or IsValidInstallArgs expects, for example
        /// -update;version=1.2.3;baseurl=X; or -install;version=1.2.3;. With any other SetupState,
        /// no argument is passed.
        /// </summary>
        private void RestartSetupAsAdministrator()
        {
            try
            {
                string assemblyPath = Assembly.GetEntryAssembly().Location;
                ProcessStartInfo process = new ProcessStartInfo
                {
                    FileName = assemblyPath,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                if(Session.SetupState.Equals(Core.Common.CommonTypes.SetupState.SetupState.Updating))
                {
                    process.Arguments = "-update;version=" + Core.Session.Session.LatestVersion + ";baseurl=" + Core.Session.Session.NewBaseURL + ";";
                }
                else if(Session.SetupState.Equals(Core.Common.CommonTypes.SetupState.SetupState.Installing))
                {
                    process.Arguments = "-install;version=" + Core.Session.Session.LatestVersion + ";";
                }

                Logger.LogInformation(this, "Restarting setup with command line arguements: " + process.Arguments);
                Process.Start(process);
                InvokeInGuiThread(WpfApplication.Current.Shutdown);
            }
            catch (Win32Exception e)
            {
                // A declined elevation prompt is recognised by this error code together with the
                // message text and shows the admin-required state; any other failure shows the
                // general error state.
                if (e.ErrorCode.ToString() == "-2147467259")
                {
                    if (e.Message == "The operation was canceled by the user")
                    {
                        Logger.LogException(this, "User failed to provide Administrator credentials: ", e);
                        InvokeInGuiThread(Controller.SetAdminRequiredErrorState);
                        InvokeInGuiThread(() => SetupWindow.Topmost = true);
                    }
                    else
                    {
                        Logger.LogException(this, "An exception occured while trying to start setup elevated: ", e);
                        InvokeInGuiThread(Controller.SetErrorState);
                    }
                }
                else
                {
                    Logger.LogException(this, "An exception occured while trying to start setup elevated: ", e);
                    InvokeInGuiThread(Controller.SetErrorState);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "An exception occured while trying to start elevated setup: ", e);
                InvokeInGuiThread(Controller.SetErrorState);
            }
        }

        /// <summary>
        /// With LatestVersion 1.2.3 this gives the CDN base, then 1.2.3/, then the installer file
        /// name.
        /// </summary>
        private string BuildJallaTiaClientUrlFromVersioningData()
        {
            Logger.LogInformation(this, "Building donwload URL for the latest version");
            return JallaTiaCdnUrl + Core.Session.Session.LatestVersion + "/" + AaClientInstallerMsiNameX64;
        }

        /// <summary>
        /// Downloads Session.JallaTiaMSIDownloadUrl into the folder returned by Path.GetTempPath
        /// under Session.JallaTiaDownloadedFileName, replacing any file already there. It blocks
        /// until the download task finishes, so it must not run on the GUI thread. It returns the
        /// path, or null if the URL is empty, if the download throws (connection-lost state) or if
        /// no file exists afterwards (installation error state).
        /// </summary>
        private string DownloadSetupFile()
        {
            InvokeInGuiThread(Controller.SetDownloadingState);
            Logger.LogInformation(this, "Downloading JallaTia installation file...");
            string downloadUrl = Core.Session.Session.JallaTiaMSIDownloadUrl;
            string downloadFilePath = null;
            if (string.IsNullOrEmpty(downloadUrl))
            {
                return null;
            }

            Logger.LogInformation(this, "Installation for JallaTia client can be downloaded from: " + downloadUrl);
            string fileName = Core.Session.Session.JallaTiaDownloadedFileName;
            downloadFilePath = Path.Combine(Path.GetTempPath(), fileName);

            Logger.LogInformation(this, "Installation file will be downloaded to: " + downloadFilePath);

            if (File.Exists(downloadFilePath))
            {
                Logger.LogInformation(this, "File at the target path already exists. Remove it.");
                File.Delete(downloadFilePath);
            }

            using (HttpClientFileDownloader httpClientFileDownloader = new HttpClientFileDownloader())
            {
                Logger.LogInformation(this, "Downloading file...");
                httpClientFileDownloader.ProgressChanged += OnDownloadProgressChanged;
                httpClientFileDownloader.DownloadCompleted += OnDownloadFileCompleted;
                try
                {
                    // GetResult rethrows the download's own exception rather than an
                    // AggregateException, and the catch below logs it.
                    httpClientFileDownloader.StartDownload(downloadUrl, downloadFilePath).GetAwaiter().GetResult();
                }
                catch(Exception e)
                {
                    InvokeInGuiThread(Controller.SetServerConnectionLostErrorState);
                    Logger.LogException(this, "An exception occured while trying to download JallaTia client: ", e);
                    return null;
                }

                Logger.LogInformation(this, "Downloaded file.");
            }

            if (!File.Exists(downloadFilePath))
            {
                Logger.LogError(this, "File is not downloaded correctly.");
                InvokeInGuiThread(Controller.SetInstallationErrorState);
                return null;
            }

            Logger.LogInformation(this, "Downloaded JallaTia installation file");
            return downloadFilePath;
        }

        /// <summary>
        /// Starts msiexec /i silently and without restart, with the path quoted, and returns
        /// without waiting. EnableRaisingEvents is set before Start so that Exited reaches
        /// OnInstallationComplete, which reads the exit code from InstallProcess.
        /// </summary>
        private void InstallApplication(string applicationInstaller)
        {
            InstallProcess = new Process();
            var startInfo = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = "/i \"" + applicationInstaller + "\" /qn /norestart"
            };
            InstallProcess.EnableRaisingEvents = true;
            InstallProcess.Exited += OnInstallationComplete;
            InstallProcess.StartInfo = startInfo;
            InstallProcess.Start();
        }

        /// <summary>
        /// Starts the installed client from the install directory in the registry unless it is
        /// already running. When setup is elevated it launches the client through the unelevated
        /// helper and polls every 500 ms; after the eleventh wait, about 5.5 seconds, it throws a
        /// TimeoutException that the catch below only logs. When setup is not elevated it starts
        /// the executable directly, and disposing the Process object only releases the handle, so
        /// the client keeps running.
        /// </summary>
        private async Task InitializeJallaTia()
        {
            try
            {
                if (!CheckProcessesRunning(AaClientProcessName))
                {
                    Logger.LogInformation(this, "Initializing JallaTia");

                    string jallaTiaClientInstallDir = RegistryReader.ReadFromRegistry(RegistryAccess.RegistryConstants.ElmerixRegistryRoot, RegistryAccess.RegistryConstants.InstallDir);
                    string jallaTiaClientExecutable = Path.Combine(jallaTiaClientInstallDir, AaClientExeName);
                    if(IsRunningWithAdminPrivileges())
                    {
                        Logger.LogInformation(this, "Setup is running elevated, starting AA client unelevated...");
                        StartProcessUnelevatedThruExplorer.ExecuteProcessUnElevated(AaClientExeName, "", jallaTiaClientInstallDir);
                        int counter = 0;
                        while (!CheckProcessesRunning(AaClientProcessName))
                        {
                            await Task.Delay(500);
                            counter++;
                            if (counter > 10)
                            {
                                throw new TimeoutException("AA client initialization timeout");
                            }
                        }
                        Logger.LogInformation(this, "Started AA client unelevated.");
                    }
                    else
                    {
                        Logger.LogInformation(this, "Setup is running unelevated, starting AA client...");
                        using (Process jallaTiaClientProcess = new Process())
                        {
                            jallaTiaClientProcess.StartInfo = new ProcessStartInfo
                            {
                                FileName = jallaTiaClientExecutable,
                                WorkingDirectory = jallaTiaClientInstallDir
                            };
                            if (!jallaTiaClientProcess.Start())
                            {
                                Logger.LogWarning(this, "Could not initialize JallaTia");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "Exception occured while trying to initialize JallaTia: ", e);
            }
        }

        /// <summary>
        /// Both saves share one try, so if saving the ID throws, the base URL is not saved;
        /// failures are only logged.
        /// </summary>
        private void SaveInstitutionIdAndBaseUrlInRegistry(string institutionId, string baseUrl)
        {
            try
            {
                RegistryManager.RegistryManager.SaveInstitutionId(institutionId);
                RegistryManager.RegistryManager.SaveBaseUrl(baseUrl);
            }
            catch (Exception e)
            {
                Logger.LogException(this, "Exception while saving base URL and intitution ID to registry: ", e);
            }
        }

        /// <summary>
        /// Failures are only logged and do not change the result of the installation.
        /// </summary>
        private void SaveInstitutionIdInRegistry(string institutionId)
        {
            try
            {
                RegistryManager.RegistryManager.SaveInstitutionId(institutionId);
            }
            catch (Exception e)
            {
                Logger.LogException(this, "Exception while saving intitution ID to registry: ", e);
            }
        }

        /// <summary>
        /// Checks the role of the current token; under UAC an administrator running unelevated is
        /// not in the Administrators role here, so this returns true only for an elevated process.
        /// </summary>
        private static bool IsRunningWithAdminPrivileges()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Branches on the ID from GetInstitutionIdFromFileName: null skips the hub and goes
        /// straight to the install-or-update decision, empty shows the missing-ID error, and any
        /// other value fetches versioning data, with the flow continuing in
        /// OnVersioningDataAquired.
        /// </summary>
        private async Task BeginSetupProcedure()
        {
            if (Core.Session.Session.InstitutionID == null)
            {
                Logger.LogInformation(this, "Could not determine Institution ID from the file name");
                await CheckJallaTiaInstallationStatus();
            }
            else if (Core.Session.Session.InstitutionID == string.Empty)
            {
                InvokeInGuiThread(Controller.SetMissingInstitutionIdErrorState);
            }
            else
            {
                // Get versioning info
                await GetVersioningData(false);
            }
        }

        /// <summary>
        /// Marks SetupState as Installing before the elevation check, so a relaunch gets an
        /// -install argument. When elevated it uses the per-version URL if an institution ID exists
        /// and the static URL otherwise, then downloads, copies into the admin-only folder,
        /// verifies the copy and installs it. A failed download ends here with a log entry only;
        /// exceptions, including a failed copy, show the installation error state.
        /// </summary>
        private async Task DownloadAndInstallJallaTia()
        {
            Session.SetupState = Core.Common.CommonTypes.SetupState.SetupState.Installing;

            if (IsRunningWithAdminPrivileges())
            {
                try
                {
                    if (!string.IsNullOrEmpty(Core.Session.Session.InstitutionID))
                    {
                        string downloadUrl = BuildJallaTiaClientUrlFromVersioningData();
                        Core.Session.Session.JallaTiaMSIDownloadUrl = downloadUrl;
                        // The local name is the URL text after its last slash, which for the
                        // per-version URL is the installer file name; a URL ending in a slash
                        // gives an empty name, which is replaced by the default.
                        Core.Session.Session.JallaTiaDownloadedFileName = downloadUrl.Substring(downloadUrl.LastIndexOf('/') + 1);

                        if (string.IsNullOrEmpty(Core.Session.Session.JallaTiaDownloadedFileName))
                        {
                            Core.Session.Session.JallaTiaDownloadedFileName = DefaultInstallationFileName;
                        }
                    }
                    else
                    {
                        Logger.LogWarning(this, "No institution ID was found in the file name, using static download URL.");
                        Core.Session.Session.JallaTiaMSIDownloadUrl = JallaTiaStaticUrlX64;
                        Core.Session.Session.JallaTiaDownloadedFileName = DefaultInstallationFileName;
                    }


                    string downloadedJallaTiaFilePath = DownloadSetupFile();
                    if (string.IsNullOrEmpty(downloadedJallaTiaFilePath))
                    {
                        Logger.LogError(this, "Failed to download installation file.");
                        return;
                    }

                    // Verification and installation both use the copy rather than the temp
                    // download, so the file that msiexec runs is the one in the admin-only folder.
                    downloadedJallaTiaFilePath = CopyFileToSecureLocation(downloadedJallaTiaFilePath);
                    Core.Session.Session.InstallerFilePath = downloadedJallaTiaFilePath;


                    await InstallJallaTia();
                }
                catch (Exception e)
                {
                    Logger.LogException(this, "An exception occured while trying to download and install JallaTia: ", e);
                    InvokeInGuiThread(Controller.SetInstallationErrorState);
                }
            }
            else
            {
                RestartSetupAsAdministrator();
            }
        }

        /// <summary>
        /// Installs only when IsFileVerified confirms the signer thumbprint; otherwise the file
        /// verification error state is shown and msiexec never starts.
        /// </summary>
        private async Task InstallJallaTia()
        {
            if(await IsFileVerified(Core.Session.Session.InstallerFilePath))
            {
                InvokeInGuiThread(Controller.SetInstallingState);
                Logger.LogInformation(this, "Installing JallaTia client");
                InstallApplication(Core.Session.Session.InstallerFilePath);
            }
            else
            {
                Logger.LogError(this, "Installer file could not be verified, installation cannot continue");
                InvokeInGuiThread(Controller.SetFileVerificationErrorState);
            }
        }

        /// <summary>
        /// Process names are matched without the .exe extension; any match, including several
        /// instances, returns true.
        /// </summary>
        private bool CheckProcessesRunning(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);

            if (processes.Length != 0)
            {
                Logger.LogInformation(this, "Process verified, running, and active : " + processName);
                return true;
            }
            else
            {
                Logger.LogInformation(this, "Process not running or active : " + processName);
                return false;
            }
        }
        /// <summary>
        /// Called with this executable's own name, so the current process is among the results and
        /// a count above one means another copy is running.
        /// </summary>
        private bool CheckMultipleInstances(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);

            if (processes.Length > 1)
            {
                Logger.LogInformation(this, "Process verified, running, and active : " + processName);
                return true;
            }
            else
            {
                Logger.LogInformation(this, "Process not running or active : " + processName);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the installed version is lower than the minimum: installed 2.0.5
        /// with minimum 2.1.0 gives true, while installed 2.1.0 gives false. Version strings that
        /// System.Version cannot parse throw, and CheckForUpdate turns that into the update error
        /// state.
        /// </summary>
        private bool CheckAppManagerPackageVersion(string minimumVersion)
        {
            Logger.LogInformation(this, "Checking JallaTia Client Minimum version : " + minimumVersion);
            Logger.LogInformation(this, "Currently installed JallaTia Client version : " + Core.Session.Session.CurrentInstalledVersion);

            if (string.IsNullOrEmpty(minimumVersion))
            {
                Logger.LogInformation(this, "No JallaTia upgrade package available. Skipping upgrade.");
                return false;
            }

            Version minimumPackageVersion = new Version(minimumVersion);
            Version localPackageVersion = new Version(Core.Session.Session.CurrentInstalledVersion);
            if (localPackageVersion.CompareTo(minimumPackageVersion) >= 0)
            {
                Logger.LogInformation(this, "JallaTia Client already up-to-date. Skipping upgrade.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on a thread-pool task: builds the updater path from the registry install directory,
        /// launches it with /SetupPid= followed by this process ID, hides the window and then
        /// blocks in CheckUpdaterSuccess. Failures before that point show the update error state.
        /// </summary>
        private void StartUpdater()
        {
            Task.Run(async () =>
            {
                try
                {
                    string jallaTiaClientInstallDir = RegistryReader.ReadFromRegistry(RegistryAccess.RegistryConstants.ElmerixRegistryRoot, RegistryAccess.RegistryConstants.InstallDir);
                    if (string.IsNullOrEmpty(jallaTiaClientInstallDir))
                    {
                        Logger.LogInformation(this, "Unable to retrieve S2 installation folder");
                        InvokeInGuiThread(Controller.SetUpdateErrorState);
                        return;
                    }

                    // The path is a plain concatenation, so the registry install directory must
                    // end with a separator, as in C:\Apps\Client\ followed by the updater
                    // executable name.
                    string updaterPath = jallaTiaClientInstallDir + AaUpdaterExeName;

                    if (!string.IsNullOrEmpty(updaterPath))
                    {
                        Logger.LogInformation(this, "Found updater path: " + updaterPath);

                        Logger.LogInformation(this, "Launching Updater");
                        string updaterArgs = SetupArgSwitch + "=" + Process.GetCurrentProcess().Id.ToString();

                        // For a directory ending in a separator, GetDirectoryName returns the
                        // directory itself without that separator, so C:\Apps\Client\ gives
                        // C:\Apps\Client.
                        string updaterWorkingDir = Path.GetDirectoryName(jallaTiaClientInstallDir);
                        if (IsRunningWithAdminPrivileges())
                        {
                            Logger.LogInformation(this, "Setup is running elevated, starting AA Updater unelevated...");
                            StartProcessUnelevatedThruExplorer.ExecuteProcessUnElevated(updaterPath, updaterArgs, updaterWorkingDir);
                            // Polls every 100 ms; after the hundred-and-first wait, about ten
                            // seconds, the TimeoutException goes to the catch below.
                            int counter = 0;
                            while (!CheckProcessesRunning(AaUpdaterProcessName))
                            {
                                await Task.Delay(100);
                                counter++;
                                if (counter > 100)
                                {
                                    throw new TimeoutException("AA Updater unelevated startup timeout");
                                }
                            }
                            Logger.LogInformation(this, "Started AA Updater unelevated.");
                        }
                        else
                        {
                            Logger.LogInformation(this, "Setup is running unelevated, starting AA Updater...");
                            StartProcess(updaterPath, updaterArgs, updaterWorkingDir);
                            await Task.Delay(100);
                        }
                        // The window stays hidden during the wait; the timeout paths, the request
                        // handlers and the end of CheckExternalUpdaterSuccess show it again.
                        InvokeInGuiThread(SetupWindow.Hide);
                        CheckUpdaterSuccess();
                    }
                    else
                    {
                        Logger.LogError(this, "Updater path was found to be null while reading from the registry");
                        InvokeInGuiThread(Controller.SetUpdateErrorState);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException(this, "Exception caught while trying to start AA Updater: ", e);
                    InvokeInGuiThread(Controller.SetUpdateErrorState);
                }
            });
        }
        private Process StartProcess(string fullProcessName)
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = fullProcessName
            };
            Logger.LogInformation(this, "Starting file: " + processStartInfo.FileName);
            return Process.Start(processStartInfo);
        }

        /// <summary>
        /// Used for the unelevated updater start; the log entry records file, arguments and working
        /// directory on separate indented lines.
        /// </summary>
        private Process StartProcess(string fullProcessName, String arguments, String workingDirectory)
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = fullProcessName,
                Arguments = arguments,
                WorkingDirectory = workingDirectory
            };
            Logger.LogInformation(this, "Starting file: " + processStartInfo.FileName + "\n\t with arguments: " + processStartInfo.Arguments + "\n\t with Working Directory: " + processStartInfo.WorkingDirectory);
            return Process.Start(processStartInfo);
        }

        /// <summary>
        /// Sets the verifying state, hashes the file, asks the hub for the expected signer
        /// thumbprint under that hash and compares it with the certificate that signed the file. A
        /// missing hash, an empty thumbprint reply or any exception returns false.
        /// </summary>
        private async Task<bool> IsFileVerified(string fileName)
        {
            InvokeInGuiThread(Controller.SetVerifyingFileState);
            Logger.LogInformation(this, "Verifying file for installation: " + fileName);
            string downloadedJallaTiaFileHash = GetMd5Hash(fileName);
            try
            {
                if (!string.IsNullOrEmpty(downloadedJallaTiaFileHash))
                {
                    HubHttpClient hubClient = new HubHttpClient(Logger, Session);
                    string cdnJallaTiaClientFileThumbprint = await hubClient.RetrieveThumbprintFromCDN(downloadedJallaTiaFileHash);
                    if (!string.IsNullOrEmpty(cdnJallaTiaClientFileThumbprint))
                    {
                        return IsAssemblyThumbprintValid(fileName, cdnJallaTiaClientFileThumbprint);
                    }
                }

                Logger.LogError(this, "File could not be verified");
                return false;
            }
            catch (Exception e)
            {
                Logger.LogException(this, "An exception occured while trying to verify file: ", e);
                return false;
            }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, and GetThumbprintOfFile lower-cases its
        /// result, so the expected value must be lower-case hex to match. An unsigned file makes
        /// CreateFromSignedFile throw a CryptographicException, which returns false here; other
        /// exceptions reach IsFileVerified.
        /// </summary>
        private bool IsAssemblyThumbprintValid(string fileName, string thumbprint)
        {
            Logger.LogInformation(this, "Verifying signature of the file");
            try
            {
                string thumbprintOfFile = GetThumbprintOfFile(fileName);
                if (thumbprint.Equals(thumbprintOfFile))
                {
                    Logger.LogInformation(this, "Signature verification passed. The file is signed with correct certificate.");
                    return true;
                }
                else
                {
                    Logger.LogError(this, "Signature verification failed. The file is not signed with correct certificate.");
                    return false;
                }
                
            }
            catch (CryptographicException e)
            {
                Logger.LogException(this, "An exception occured while verifying signature of file: ", e);
                return false;
            }
        }

        private string GetThumbprintOfFile(string fileName)
        {
            Logger.LogInformation(this, "Extracting thumbprint of the file: " + fileName);
            // Reads the Authenticode signer certificate embedded in the file and wraps its handle
            // in X509Certificate2 to get the Thumbprint.
            var signingCert = new X509Certificate2(X509Certificate.CreateFromSignedFile(fileName).Handle);
            string thumbprint = signingCert.Thumbprint.ToLowerInvariant();
            Logger.LogInformation(this, "Successfully extracted thumbprint: " + thumbprint);
            return thumbprint;
        }

        /// <summary>
        /// Hashes the whole file; BitConverter gives dash-separated upper-case pairs such as
        /// 9E-10-7D, which become 9e107d, so the result is 32 lower-case hex characters. Returns
        /// null if the file cannot be read.
        /// </summary>
        private string GetMd5Hash(string fileName)
        {
            try
            {
                Logger.LogInformation(this, "Extracting MD5 Hash of file: " + fileName);
                string hash = null;
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream stream = File.OpenRead(fileName))
                    {
                        hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                        Logger.LogInformation(this, "Successfully extracted MD5 hash of the file. MD5 Hash: " + hash);
                    }
                }
                return hash;
            }
            catch (Exception e)
            {
                Logger.LogException(this, "An exception occured while extracting MD5 Hash of file: ", e);
                return null;
            }
        }

        /// <summary>
        /// Copies the file into a fixed subfolder of the machine-wide TEMP directory after
        /// resetting that folder's access rules and emptying it. Setting the owner to
        /// Administrators needs elevation, and DownloadAndInstallJallaTia calls this only when
        /// elevated. Any failure is logged and rethrown to the caller.
        /// </summary>
        private string CopyFileToSecureLocation(string path)
        {
            string copiedFilePath = "";
            try
            {
                string TargetFolder = Environment.GetEnvironmentVariable("temp", EnvironmentVariableTarget.Machine) + "\\elmerix";
                Directory.CreateDirectory(TargetFolder);

                // Only administrators and the system may write to the folder, so that the verified installer cannot be swapped
                // before msiexec runs it; a folder that another user made is taken over, or the copy fails.
                DirectorySecurity adminsOnlySecurity = new DirectorySecurity();
                // Marks the rules as protected from inheritance and keeps no inherited entries, so
                // only the two rules added below apply.
                adminsOnlySecurity.SetAccessRuleProtection(true, false);
                adminsOnlySecurity.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                foreach (WellKnownSidType sidType in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
                {
                    // Both rules inherit to files and subfolders, so the copied installer gets the
                    // same access as the folder.
                    adminsOnlySecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sidType, null), FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                }
                // Replaces the folder's owner and access rules with the security object built
                // above.
                Directory.SetAccessControl(TargetFolder, adminsOnlySecurity);
                DirectoryInfo dirInfo = new DirectoryInfo(TargetFolder);

                // Removes earlier contents so that the folder holds only the new copy.
                foreach (FileInfo file in dirInfo.GetFiles())
                {
                    file.Delete();
                }

                foreach (DirectoryInfo subDirectory in dirInfo.GetDirectories())
                {
                    subDirectory.Delete(true);
                }

                string fileName = Path.GetFileName(path);
                File.Copy(path, Path.Combine(TargetFolder, fileName), true);
                Logger.LogInformation(this, "Successfully copied file to secure location");
                copiedFilePath = Path.Combine(TargetFolder, fileName);
            }
            catch(Exception e)
            {
                Logger.LogException(this, "Exception occured during copying of file to secure location : ", e);
                throw e;
            }

            return copiedFilePath;
        }

        /// <summary>
        /// Runs on the GUI thread. It removes the certificate callback, disposes the session,
        /// detaches the handlers, releases the file lock and disposes the controller before
        /// shutting down; because the handlers are detached before Shutdown, closing the window
        /// during shutdown cannot call back into this method.
        /// </summary>
        private void CloseSetup()
        {
            Logger.LogInformation(this, "Closing Setup");
            IgnoreCertificateErrorsHandler.RemoveServerCertificateValidationCallback();
            Session?.Dispose();
            DetachHandlers();
            FileLock?.Dispose();

            Controller?.Dispose();

            WpfApplication.Current.Shutdown();
        }

        /// <summary>
        /// Subscribes to the controller's commands, the window's Closing event and this class's own
        /// events; those own events are how versioning data, the updater's exit and a successful
        /// update move the flow forward.
        /// </summary>
        private void AttachHandlers()
        {
            Controller.TryAgainCommandExecuted   += OnTryAgainCommandExecuted;
            Controller.CloseCommandExecuted      += OnCloseCommandExecuted;
            Controller.UpdateCommandExecuted     += OnUpdateCommandExecuted;
            Controller.RebootCommandExecuted     += OnRebootCommandExecuted;
            SetupWindow.Closing                  += OnSetupWindowClosing;
            VersioningDataAquired                += OnVersioningDataAquired;
            UpdateSuccessful                     += OnUpdateSuccessful;
            UpdaterSuccessfullyClosed += OnUpdaterDisposed;
        }

        private void DetachHandlers()
        {
            Controller.TryAgainCommandExecuted   -= OnTryAgainCommandExecuted;
            Controller.CloseCommandExecuted      -= OnCloseCommandExecuted;
            Controller.UpdateCommandExecuted     -= OnUpdateCommandExecuted;
            Controller.RebootCommandExecuted     -= OnRebootCommandExecuted;
            SetupWindow.Closing                  -= OnSetupWindowClosing;
            VersioningDataAquired                -= OnVersioningDataAquired;
            UpdateSuccessful                     -= OnUpdateSuccessful;
            UpdaterSuccessfullyClosed -= OnUpdaterDisposed;
        }

        /// <summary>
        /// Does nothing when there is no subscriber. Success needs a known institution ID and data;
        /// an unknown ID gives IgnoreFailure, and a known ID without data gives Failure, a case
        /// GetVersioningData already handles before calling here.
        /// </summary>
        private void AlertVersioningDataAquired(JsonUpgradeResponse versioningData, bool institutionIdExists, bool skipLauncherInstaller)
        {
            if (VersioningDataAquired != null)
            {
                var eventArgs = new VersioningDataAquiredEventArgs();
                if (institutionIdExists && versioningData != null)
                {
                    eventArgs.VersioningData = versioningData;
                    eventArgs.Status = VersioningDataAquiredStatus.Success;
                }
                else if(!institutionIdExists)
                {
                    eventArgs.Status = VersioningDataAquiredStatus.IgnoreFailure;
                }
                else
                {
                    eventArgs.Status = VersioningDataAquiredStatus.Failure;
                }

                eventArgs.skipLauncherInstaller = skipLauncherInstaller;

                VersioningDataAquired.Invoke(this, eventArgs);
            }
        }

        /// <summary>
        /// Runs when the updater reports an error: sets the flag the wait loops watch, freezes the
        /// external updater timer, waits 300 ms and then shows the window in the update error state
        /// with the updater's message.
        /// </summary>
        private void OnShowErrorMessageRequestReceived(object sender, AASetupPipeEventArgs e)
        {
            isUpdaterResponseReceived = true;
            if (externalUpdaterTimer != null)
            {
                if (externalUpdaterTimer.IsRunning)
                {
                    Logger.LogInformation(this, "Stopping External Updater timer...");
                    externalUpdaterTimer.Stop();
                }
            }
            Thread.Sleep(300);
            InvokeInGuiThread(SetupWindow.Show);
            InvokeInGuiThread(() => SetupWindow.Topmost = true);
            InvokeInGuiThread(Controller.SetSetupViewVisibility, true);
            InvokeInGuiThread(Controller.SetUpdateErrorState, e.Message);
        }

        /// <summary>
        /// Same sequence as the error handler but ends in the reboot-required state; Stop has no
        /// effect on a timer that is not running, so the missing IsRunning check changes nothing.
        /// </summary>
        private void OnShowRestartRequiredMessageRequestReceived(object sender, AASetupPipeEventArgs e)
        {
            isUpdaterResponseReceived = true;
            if (externalUpdaterTimer != null)
            {
                Logger.LogInformation(this, "Stopping External Updater timer...");
                externalUpdaterTimer.Stop();
            }
            Thread.Sleep(300);
            InvokeInGuiThread(SetupWindow.Show);
            InvokeInGuiThread(() => SetupWindow.Topmost = true);
            InvokeInGuiThread(Controller.SetSetupViewVisibility, true);
            InvokeInGuiThread(Controller.SetRebootRequiredState, e.Message);
        }

        /// <summary>
        /// Retries by relaunching elevated; the argument depends on the SetupState set by the last
        /// install or update attempt.
        /// </summary>
        private void OnTryAgainCommandExecuted(object sender, EventArgs args)
        {
            RestartSetupAsAdministrator();
        }

        private void OnCloseCommandExecuted(object sender, EventArgs args)
        {
            InvokeInGuiThread(CloseSetup);
        }

        private void OnUpdateCommandExecuted(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// shutdown.exe -r -t 10 restarts the machine after ten seconds; closing the window then
        /// runs CloseSetup through OnSetupWindowClosing.
        /// </summary>
        private void OnRebootCommandExecuted(object sender, EventArgs args)
        {
            SetupWindow.Hide();
            Logger.LogInformation(this, "REBOOTING NOW!");
            Process.Start("shutdown.exe", "-r -t 10");
            SetupWindow.Close();
        }

        private void OnSetupWindowClosing(object sender, CancelEventArgs e)
        {
            CloseSetup();
        }

        /// <summary>
        /// The 100 ms delay runs in this async void handler, so the installing state is set shortly
        /// after the download ends without holding up the downloader.
        /// </summary>
        private async void OnDownloadFileCompleted()
        {
            await Task.Delay(100);
            InvokeInGuiThread(Controller.SetInstallingState);
        }

        /// <summary>
        /// A null percentage shows as 0, and a fractional value is truncated by the cast, so 42.7
        /// becomes 42. Both properties are set together in one queued call on the GUI thread.
        /// </summary>
        private async void OnDownloadProgressChanged(object sender, HttpClientEventArgs e)
        {
            InvokeInGuiThread(() =>
            {
                Controller.IsProgressBarVisible = true;
                Controller.ProgressValue = (int)(e.ProgressPercentage ?? 0);
            });
        }



        /// <summary>
        /// Continues the update on the thread that raised UpdaterSuccessfullyClosed, the
        /// thread-pool thread running CheckUpdaterSuccess, by waiting for the external updater.
        /// </summary>
        private void OnUpdaterDisposed(object sender, EventArgs e)
        {
            CheckExternalUpdaterSuccess();
        }

        /// <summary>
        /// Raised by CheckUpdateSuccess once the registry version has gone up.
        /// </summary>
        private void OnUpdateSuccessful(object sender, EventArgs e)
        {
            InvokeInGuiThread(Controller.SetUpdateCompleteState);
        }

        /// <summary>
        /// On Success it stores the response in the session, takes LatestVersion from the
        /// AppManager data (null if either part is missing) and then decides between install and
        /// update. Any other status maps Session.ConnectivityErrorType to an error state, as
        /// GetVersioningData does.
        /// </summary>
        private async void OnVersioningDataAquired(object sender, VersioningDataAquiredEventArgs e)
        {
            if(e.Status == VersioningDataAquiredStatus.Success)
            {
                Logger.LogInformation(this, "Saving versioning request in the session.");
                Session.UpgradeResponse = e.VersioningData;
                Core.Session.Session.LatestVersion = Session.UpgradeResponse.ResponseData?.AppManager?.LatestVersion;
                await Task.Delay(100);
                await CheckJallaTiaInstallationStatus();
            }
            else
            {
                switch (Session.ConnectivityErrorType)
                {
                    case Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.NoConnection:
                        InvokeInGuiThread(Controller.SetServerConnectionErrorState);
                        break;

                    case Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.ConnectionLost:
                        InvokeInGuiThread(Controller.SetServerConnectionLostErrorState);
                        break;

                    case Core.Common.CommonTypes.ConnectivityErrorType.ConnectivityErrorType.InvalidInstituitonId:
                        InvokeInGuiThread(Controller.SetMissingInstitutionIdErrorState);
                        break;

                    default:
                        InvokeInGuiThread(Controller.SetServerConnectionErrorState);
                        break;
                }
                Logger.LogError(this, "Requesting Versioning Data was unsuccessfull");
            }
        }

        /// <summary>
        /// Runs when msiexec exits, which can be on a thread other than the GUI thread. Exit codes
        /// 0 and 3010 count as success: the institution ID, if there is one, is saved, the client
        /// is started and the completion state is shown; any other code shows the installation
        /// error state.
        /// </summary>
        private async void OnInstallationComplete(object sender, EventArgs e)
        {
            int exitCode = InstallProcess.ExitCode;
            Logger.LogInformation(this, "Installation process completed with exit code: " + exitCode.ToString());
            if (exitCode == 0 || exitCode == 3010)
            {
                Logger.LogInformation(this, "Installation was successful.");
                if (!string.IsNullOrEmpty(Core.Session.Session.InstitutionID))
                {
                    SaveInstitutionIdInRegistry(Core.Session.Session.InstitutionID);
                }

                await InitializeJallaTia();
                InvokeInGuiThread(Controller.SetInstallationCompleteState);
            }
            else
            {
                Logger.LogError(this, "An error has occured while installing JallaTia.");
                InvokeInGuiThread(Controller.SetInstallationErrorState);
            }
        }

        /// <summary>
        /// From another thread it queues the action on the GUI dispatcher and returns without
        /// waiting; on the GUI thread it runs the action at once. Queued calls at the same priority
        /// run in the order they were made, so a series of state changes from a worker keeps its
        /// order.
        /// </summary>
        private void InvokeInGuiThread(Action f)
        {
            if (!guiThreadDispatcher.CheckAccess())
            {
                guiThreadDispatcher.BeginInvoke(f);
            }
            else
            {
                f();
            }
        }

        /// <summary>
        /// The lambda captures arg, so the value passed now is the one used when the queued call
        /// runs.
        /// </summary>
        private void InvokeInGuiThread<T>(Action<T> f, T arg)
        {
            if (!guiThreadDispatcher.CheckAccess())
            {
                guiThreadDispatcher.BeginInvoke(new Action(() => f(arg)));
            }
            else
            {
                f(arg);
            }
        }
        /// <summary>
        /// Queues at Send priority, the highest, so the call runs ahead of items queued at the
        /// default priority; it still returns without waiting for the call to finish.
        /// </summary>
        private void InvokeInImmediateGuiThread<T>(Action<T> f, T arg)
        {
            if (!guiThreadDispatcher.CheckAccess())
            {
                guiThreadDispatcher.BeginInvoke(new Action(() => f(arg)), DispatcherPriority.Send);
            }
            else
            {
                f(arg);
            }
        }

        private void InvokeInGuiThread<T1, T2>(Action<T1, T2> f, T1 arg1, T2 arg2)
        {
            if (!guiThreadDispatcher.CheckAccess())
            {
                guiThreadDispatcher.BeginInvoke(new Action(() => f(arg1, arg2)));
            }
            else
            {
                f(arg1, arg2);
            }
        }

        private void InvokeInGuiThread<T1, T2, T3>(Action<T1, T2, T3> f, T1 arg1, T2 arg2, T3 arg3)
        {
            if (!guiThreadDispatcher.CheckAccess())
            {
                guiThreadDispatcher.BeginInvoke(new Action(() => f(arg1, arg2, arg3)));
            }
            else
            {
                f(arg1, arg2, arg3);
            }
        }

        /// <summary>
        /// The Func forms behave like the Action forms, and the return value is discarded.
        /// </summary>
        private void InvokeInGuiThread<Tret>(Func<Tret> f)
        {
            if (!guiThreadDispatcher.CheckAccess())
            {
                guiThreadDispatcher.BeginInvoke(f);
            }
            else
            {
                f();
            }
        }

        private void InvokeInGuiThread<T, Tret>(Func<T, Tret> f, T arg)
        {
            if (!guiThreadDispatcher.CheckAccess())
            {
                guiThreadDispatcher.BeginInvoke(new Action(() => f(arg)));
            }
            else
            {
                f(arg);
            }
        }

        private void InvokeInGuiThread<T1, T2, Tret>(Func<T1, T2, Tret> f, T1 arg1, T2 arg2)
        {
            if (!guiThreadDispatcher.CheckAccess())
            {
                guiThreadDispatcher.BeginInvoke(new Action(() => f(arg1, arg2)));
            }
            else
            {
                f(arg1, arg2);
            }
        }
    }
}

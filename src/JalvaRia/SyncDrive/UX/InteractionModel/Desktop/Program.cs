/*
 * Starts and runs a tray application with no main form. Main loads the string tables and registry
 * settings, stops if a reboot is pending, and subscribes observers to Exec. It then initializes
 * Exec in up to three attempts, with a proxy-settings dialog between them, and runs a message loop
 * whose context builds the tray UI through InitializeUI. InitializeUI creates or reuses the shared
 * SettingsForm, captures the UI synchronization context, activates Exec with a credentials prompt
 * and sets the tray icon. The other public methods handle application updates, a restored
 * connection and exit; they share the form instances, the download dialog and the ExitASAP flag,
 * which lets an update decision made before activation end the process once InitializeUI reaches
 * that flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Security.Permissions;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using Infrastructure.SubstrateModel;
using System.Runtime.InteropServices;


namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    using Application = System.Windows.Forms.Application;

    /// <summary>
    /// ApplicationContext that just borrows a handle and leaves the app
    /// sitting hidden in the systray. There's no main form.
    /// </summary>
    class SyncDriveHiddenContext : ApplicationContext
    {
        /// <summary>
        /// Main constructs this context just before Application.Run starts the message loop, so the
        /// whole tray UI is built here on the UI thread before any message is pumped.
        /// </summary>
        public SyncDriveHiddenContext()
        {
            Program.InitializeUI();
        }
    }

    /// <summary>
    /// Holds the process-wide UI state as static members, so every method here reads and writes the
    /// same forms, subscriptions and flags.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Show command passed to ShowWindow by SwitchToRunningInstance.
        /// </summary>
        const int SW_SHOW = 5;
        /// <summary>
        /// Status value shown as the tray icon instead of MappedDriveManager.RootStatus whenever
        /// comms are disabled or syncing is paused.
        /// </summary>
        const long RootStatusDisabled = 4L;
        /// <summary>
        /// The update download dialog. It is non-null only from StartApplicationUpdateDownload
        /// until DismissDownloadProgressDialog clears it, and the error handler acts only while it
        /// is set.
        /// </summary>
        private static DownloadProgressForm _downloadProgress;
        /// <summary>
        /// Visibility of the settings form, saved by ApplicationVisible(false) and restored by
        /// ApplicationVisible(true).
        /// </summary>
        static bool _oldUIVisibleState = true;
        /// <summary>
        /// Set when an update ends the program before Exec is activated; InitializeUI checks it
        /// before calling Exec.Activate.
        /// </summary>
        static bool ExitASAP = false;
        #region Exec and File System Domain Observers

        private static global::SyncDrive.ApplicationUpdateObserver _ApplicationUpdateObserverInstance;
        private static global::SyncDrive.SysTrayUSBModemObserver _sysTrayUsbModemObserverInstance;

        /// <summary>
        /// Tokens returned by Exec.Subscribe; UnsubscribeFromExec disposes them after the message
        /// loop ends.
        /// </summary>
        private static IDisposable ApplicationUpdateSubscription;
        private static IDisposable USBModemSubscription;
        private static IDisposable NotificationSubscription;


        #endregion

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern int IsIconic(IntPtr hWnd);

        /// <summary>
        /// Shared form instances that Exit, ApplicationVisible and the update handlers null-check
        /// before use.
        /// </summary>
        public static SettingsForm SettingsFormInstance { get; set; }
        public static LoginForm LoginFormInstance { get; set; }

        /// <summary>The UI thread's context, where the update events are handled.</summary>
        internal static System.Threading.SynchronizationContext UIContext { get; private set; }

        private static void SwitchToRunningInstance(IntPtr hWnd)
        {
            // A zero handle means there is no window to show, so nothing happens.
            if (hWnd != IntPtr.Zero)
            {
                // The window is shown before it is brought to the front, so a hidden window also
                // ends up in the foreground.
                ShowWindow(hWnd, SW_SHOW);
                SetForegroundWindow(hWnd);
            }
        }

        private static bool RequireReboot()
        {
            try
            {
                // DateTime.MinValue means the last reboot time is unknown, and the check below is
                // then skipped.
                DateTime rebootTime = JalvaRia.Common.Utilities.LastReboot;
                if (rebootTime != DateTime.MinValue)
                {
                    // if uninst.exe has been rebuilt since the last reboot we require a reboot before we can proceed
                    System.IO.FileInfo f = new System.IO.FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    if ((f.Directory != null) && (f.Directory.Exists))
                    {
                        // uninst.exe is looked up in the folder of the running assembly. If its
                        // creation time is later than the last reboot, for example created at
                        // 10:05 after a reboot at 09:00, startup stops until the machine restarts.
                        System.IO.FileInfo u = new System.IO.FileInfo(f.Directory.FullName + @"\" + "uninst.exe");
                        if ((u.Exists) && (u.CreationTime > rebootTime))
                        {
                            string msg = String.Format(LocalisedStringTable.msgRebootToComplete, ApplicationUtilities.AssemblyProduct);
                            MessageBox.Show(msg, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return true;
                        }
                    }
                }
            }
            catch (Exception) { }
            // Any exception while reading times or files is swallowed, so a failed check lets
            // startup continue rather than blocking it.
            return false;
        }

        [STAThread]
        static void Main(string[] Args)
        {
            try
            {
                // The string tables, command-line arguments and registry root are set up first
                // because the RegistryProvider built next and every localized message below depend
                // on them.
                StringTable.Initialise();
                LocalisedStringTable.CommandLineArgs = Args;
                RegistryProvider.SyncDriveRootKey = PathManager.GetRegistryPath();

                IRegistryProvider registry = new JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig.RegistryProvider();

                LocalisedStringTable.SetLanguage(registry.Language);

                // The reboot check runs after the language is set, so its message box appears in
                // the user's language.
                if (RequireReboot())
                {
                    return;
                }

                // The observers are subscribed before Exec.Initialize runs and stay subscribed
                // until the message loop returns.
                SubscribeToExec();

                bool alreadyRunning = false;

                // Both calls precede the first form, which ChangeProxySettings may create inside
                // the retry loop.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Worked example: attempt 0 calls Exec.Initialize. If it fails with id 1 or 13
                // while online, the counter becomes 1 and the proxy dialog is shown; if that
                // returns OK, attempt 1 calls PostConfigurationInitialization. After a third such
                // failure the counter reaches 3 and ExecException(0) is thrown, which the outer
                // handler reports as NoNetworkAvailable.
                int RetryCounter = 0;
                while (RetryCounter < 3)
                {
                    try
                    {
                        if (0 == RetryCounter)
                        {
                            // Exec.Initialize returns true when another instance is already
                            // running (an offline start is NetworkAccessManager.StartedOffline).
                            // That value is passed to every retry and also decides, after the
                            // loop, whether the UI is started at all.
                            alreadyRunning = Exec.Initialize(Args, new DefaultLogging(PathManager.GetLogPath()), Application.ProductName, Application.ProductVersion.ToString());
                        }
                        else
                        {
                            // Retries do not call Initialize again; they reuse the alreadyRunning
                            // value from the first attempt.
                            JalvaRia.SyncDrive.Application.TaskModel.Exec.PostConfigurationInitialization(Args, alreadyRunning);
                        }

                        // Leaves the loop after the first attempt that does not throw.
                        break;
                    }
                    catch (ExecException execException)
                    {
                        //if there's no network connection try the wizard once then start terminate
                        if ((1 == execException.Id) || 
                            (13 == execException.Id))
                        {
                            // When starting offline there is no retry: the user is told the cached
                            // offline data could not be used and Main returns.
                            if (DomainDirector.NetworkAccessManager.StartedOffline)
                            {
                                Log.LogError("Error starting in offline mode.", execException);
                                String msg = String.Format(ConvertErrorIdToString((int)InconsistentStateReason.NoMainDbCachedUsage), Application.ProductName);
                                MessageBox.Show(msg, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                            else
                            {
                                RetryCounter++;
                                if (RetryCounter >= 3)
                                {
                                    Log.LogError( "No connection after " + RetryCounter.ToString() + " attempts: exiting.", execException );
                                    throw new ExecException(0);
                                }
                                else
                                {
                                    Log.LogError(execException);
                                    string text = ConvertErrorIdToString(execException.Id);
                                    MessageBox.Show(LocalisedStringTable.msgConnectionProblem, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                                // The user must confirm new proxy settings with OK for another
                                // attempt; any other result ends Main without a further message.
                                if (ChangeProxySettings() != DialogResult.OK)
                                {
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Ids other than 1 and 13 go straight to the outer handler, which maps
                            // the id to a message.
                            throw execException;
                        }
                    }
                }

                // A second instance returns before Application.Run, once Exec.Initialize has
                // copied its files to the drive or shown the drive.
                if (alreadyRunning)
                {
                    return;
                }

                // The stored reboot flag is cleared before the message, so the next start is not
                // stopped by the same flag.
                if ((registry.RequireReboot) || (!Exec.HasInstallationCompleted()))
                {
                    registry.RequireReboot = false;

                    MessageBox.Show(LocalisedStringTable.msgRebootToComplete, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Log.LogDebug0("Initialization complete - starting UI");

                // Blocks until Exit or AuthManager_OnUserCancelledReauthentication ends the loop;
                // the cleanup after it runs only on that path and not when InitializeUI calls
                // Environment.Exit.
                Application.Run(new SyncDriveHiddenContext());

                UnsubscribeFromExec();

                Log.LogDebug0("Application.Run() complete");

                Exec.Shutdown();

            }
            catch (ExecException exception)
            {
                // ExecException ids are turned into localized text by ConvertErrorIdToString,
                // including id 0 thrown by the retry loop.
                Log.LogError(exception);
                string msg = ConvertErrorIdToString(exception.Id);
                MessageBox.Show(msg, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception e)
            {
                // Any other exception is shown with its message and also written to a crash
                // report.
                Log.LogError(e);
                MessageBox.Show(LocalisedStringTable.msgErrorDetected + e.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ApplicationDirector.CrashReportManager.CreateCrashReport(e);
            }
        }

        /// <summary>
        /// Event that fires when the exit menu is clicked in the context menu
        /// </summary>
        public static void Exit()
        {

            // The cleanup is wrapped so that a failure closing a form or flagging the watched
            // folders still lets the message loop be ended below.
            try
            {
                Log.LogDebug0("Entering toolStripMenuExit_Click");
                if (null != SettingsFormInstance)
                {
                    SettingsFormInstance.Close();
                }
                if (null != LoginFormInstance)
                {
                    LoginFormInstance.Close();                    
                    // The result is set after Close, so whatever reads LoginResult sees a
                    // cancelled login.
                    LoginFormInstance.LoginResult = LoginStates.eUserCanceled;
                }
                if (null != DomainDirector.ProviderManager)
                {
                    // Guarded by ProviderManager because the watched folders are marked as exiting
                    // only once a provider manager exists.
                    DomainDirector.WatchedFoldersCollection.IsExiting = true;
                }
            }
            catch (Exception) { }

            // ExitThread ends the message loop on the calling thread, which returns
            // Application.Run in Main; Exit then closes all remaining application windows.
            Application.ExitThread();
            Application.Exit();
        }

        private static DialogResult ChangeProxySettings()
        {
            // A form created here is kept in SettingsFormInstance, so InitializeUI later reuses it
            // instead of building a new one.
            if (SettingsFormInstance == null)
            {
                SettingsFormInstance = new SettingsForm();
            }

            // Every tab except the proxy tab is disabled, so during startup retries the dialog
            // allows only proxy changes.
            foreach (TabPage tabPage in SettingsFormInstance.mainTabControl.TabPages)
            {
                if (tabPage != SettingsFormInstance.proxySettingsTabPage)
                {
                    tabPage.Enabled = false;
                }
            }
            SettingsFormInstance.mainTabControl.SelectTab(SettingsFormInstance.proxySettingsTabPage);

            // Restart warnings are off only while this modal dialog is open and are turned back on
            // afterwards.
            SettingsFormInstance.WarnRestart = false;
            SettingsFormInstance.ShowDialog();
            SettingsFormInstance.WarnRestart = true;

            // All tabs are re-enabled so the same form works normally when it is later opened from
            // the tray.
            foreach (TabPage tabPage in SettingsFormInstance.mainTabControl.TabPages)
            {
                tabPage.Enabled = true;
            }
            // Main treats only DialogResult.OK as permission to try connecting again.
            return SettingsFormInstance.Result;
        }

        /// <summary>
        /// Runs on the UI thread through UIContext.Send and, like Exit, closes the forms, flags the
        /// watched folders and ends the message loop.
        /// </summary>
        private static void AuthManager_OnUserCancelledReauthentication()
        {
            try
            {
                Log.LogDebug0("Entering toolStripMenuExit_Click");
                if (null != LoginFormInstance)
                {
                    LoginFormInstance.Close();
                    LoginFormInstance.LoginResult = LoginStates.eUserCanceled;
                }
                SettingsFormInstance.Close();
                if (null != DomainDirector.ProviderManager)
                {
                    DomainDirector.WatchedFoldersCollection.IsExiting = true;
                }
            }
            catch (Exception) { }

            Application.ExitThread();
            Application.Exit();
        }

        /// <summary>
        /// Maps an Exec error id to localized text. Literal ids 0, 1, 12 and 13 sit next to
        /// InconsistentStateReason values in one switch, so none of those enum values can equal
        /// them. Any unknown id gives UnexpectedError.
        /// </summary>
        private static string ConvertErrorIdToString(int id)
        {
            switch (id)
            {
                case 0:
                    {
                        return LocalisedStringTable.NoNetworkAvailable;
                    }
                case 1:
                    {
                        return LocalisedStringTable.msgErrorLoadingConfiguration;
                    }
                case (int)InconsistentStateReason.InstallationIncomplete:
                    {
                        return LocalisedStringTable.msgRebootToComplete;
                    }
                case (int)InconsistentStateReason.NoNetworkDuringConfiguration:
                    {
                        return LocalisedStringTable.NeedNetworkOnFirstRun;
                    }
                case (int)InconsistentStateReason.NoMainDbCachedUsage:
                // Id 12 and NoMainDbCachedUsage share the offline cached-data message.
                case 12:
                    {
                        return LocalisedStringTable.ErrorRetrievingOfflineCachedData;
                    }
                case 13:
                    {
                        return LocalisedStringTable.msgConnectionProblem;
                    }
                case (int)InconsistentStateReason.VaultServerUnreachable:
                    {
                        return LocalisedStringTable.ErrorConnectVaultServer;
                    }
                case (int)InconsistentStateReason.RepositoryAttachmentFailure:
                    {
                        return LocalisedStringTable.ErrorAttachingRepository;
                    }
                case (int)InconsistentStateReason.BadPersistenceAccess:
                    {
                        return LocalisedStringTable.ErrorOpeningPersistenceDatabase;
                    }
                case (int)InconsistentStateReason.VaultServerOverQuota:
                    {
                        return LocalisedStringTable.OverQuota;
                    }
                default:
                    {
                        return LocalisedStringTable.UnexpectedError;
                    }
            }
        }

        /// <summary>
        /// Three observers are subscribed to Exec, and their tokens are kept for
        /// UnsubscribeFromExec.
        /// </summary>
        private static void SubscribeToExec()
        {
            _ApplicationUpdateObserverInstance = new global::SyncDrive.ApplicationUpdateObserver();
            if (null != _ApplicationUpdateObserverInstance)
            {
                ApplicationUpdateSubscription = JalvaRia.SyncDrive.Application.TaskModel.Exec.Subscribe(_ApplicationUpdateObserverInstance);
            }

            _sysTrayUsbModemObserverInstance = new global::SyncDrive.SysTrayUSBModemObserver();
            if (null != _sysTrayUsbModemObserverInstance)
            {
                USBModemSubscription = JalvaRia.SyncDrive.Application.TaskModel.Exec.Subscribe(_sysTrayUsbModemObserverInstance);
            }

            // The NotificationObserver has no field of its own; only its subscription token is
            // kept.
            NotificationSubscription = JalvaRia.SyncDrive.Application.TaskModel.Exec.Subscribe(new NotificationObserver());

            // Raised on the engine thread that re-authenticated; the program ends on the UI thread.
            ApplicationDirector.AuthManager.OnUserCancelledReauthentication += () => UIContext.Send(state => AuthManager_OnUserCancelledReauthentication(), null);
        }

        /// <summary>
        /// Each token is null-checked, so the method is harmless when a subscription was never
        /// made.
        /// </summary>
        private static void UnsubscribeFromExec()
        {
            if (null != ApplicationUpdateSubscription) 
            { 
                ApplicationUpdateSubscription.Dispose(); 
            }
            if (null != USBModemSubscription)
            {
                USBModemSubscription.Dispose();
            }
            if (null != NotificationSubscription)
            {
                NotificationSubscription.Dispose();
            }
        }

        /// <summary>
        /// Called from the SyncDriveHiddenContext constructor on the UI thread. After activation
        /// fails or ExitASAP is set, it ends the process instead of returning.
        /// </summary>
        public static void InitializeUI()
        {
            // A form may already exist from ChangeProxySettings during the startup retries; it is
            // reused here.
            if (SettingsFormInstance == null)
            {
                SettingsFormInstance = new SettingsForm();
                SettingsFormInstance.WarnRestart = true;
            }
           
            // Captured after a form has been created, because creating the first WinForms control
            // installs the Windows Forms synchronization context that UIContext.Send later uses to
            // run work on this thread.
            UIContext = System.Threading.SynchronizationContext.Current;
            Exec.LockEventStream();

            // The form stays hidden and the saved visibility is reset to false, so the application
            // starts as a tray icon only.
            SettingsFormInstance.Visible = false;
            _oldUIVisibleState = false;

            NotificationProvider.Activate();

            // Update checks run before Exec.Activate, so a mandatory update can set ExitASAP
            // before the check below.
            if (JalvaRia.SyncDrive.Infrastructure.SubstrateModel.InfrastructureDirector.PersistenceManager.Configuration.UpdateAppFromSncConfig())
            {
                ApplicationDirector.AppUpdateManager.PerformInitialUpdate();
                ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();
            }

            // ExitASAP is set when a mandatory update installer was launched, or a mandatory
            // update declined, before Exec was activated. In that case, or when activation fails
            // or the user closes the credentials prompt, the process ends here instead of showing
            // the tray UI.
            if (ExitASAP || !Exec.Activate(new UICredentialsProvider()))
            {
                //If the user closed the app, exit immediately
                Application.Exit();
                // Environment.Exit ends the process immediately, so Main's unsubscribe and
                // Exec.Shutdown are not reached on this path.
                Environment.Exit(0);
            }

            SettingsFormInstance.ConnectMusic();
            
            SettingsFormInstance.Visible = false;

            //Update the Ui Icons
            if (!DomainDirector.NetworkAccessManager.StartedOffline)
            {
                // Example: with comms enabled and syncing not paused the icon shows
                // MappedDriveManager.RootStatus; if either is false it shows RootStatusDisabled.
                SettingsFormInstance.StatusIcon = DomainDirector.NetworkAccessManager.IsCommsEnabled && DomainDirector.NetworkAccessManager.IsNotPaused  ? DomainDirector.MappedDriveManager.RootStatus : RootStatusDisabled;

                SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonLoggedIn);

                if (null != DomainDirector.ProviderManager)
                {
                    // The status is set again only when a provider manager exists, after the login
                    // balloon has been shown.
                    SettingsFormInstance.StatusIcon = DomainDirector.NetworkAccessManager.IsCommsEnabled && DomainDirector.NetworkAccessManager.IsNotPaused ? DomainDirector.MappedDriveManager.RootStatus 
                        : RootStatusDisabled;
                }
            }
            else
            {
                // An offline start shows the connection-lost notification instead of the login
                // balloon and status icon.
                NotificationProvider.NotificationForOnConnectionLost();
            }

            //Refresh USB Modem Notification
            ApplicationDirector.USBModemManager.ShowUSBModemNotificationIfNeeded();
        }

        /// <summary>
        /// Hides the tray and the forms, starts the download with the dialog's progress callback,
        /// and then blocks in a modal dialog until DismissDownloadProgressDialog closes it.
        /// </summary>
        public static void StartApplicationUpdateDownload(string updateVersion)
        {
            _downloadProgress = new DownloadProgressForm();

            if (null != _downloadProgress)
            {
                _downloadProgress.SetDescription(String.Format(LocalisedStringTable.UpdateDownloadDescription, Application.ProductName, updateVersion));

                // The cancel handler is removed again in DismissDownloadProgressDialog.
                _downloadProgress.OnDownloadCancelled += new DownloadProgressForm.DownloadCancelled(OnApplicationUpdateDownloadCancelled);

                ApplicationVisible(false);

                ApplicationDirector.AppUpdateManager.DownloadApplicationUpdate(_downloadProgress.UpdateDownloadProgress);
                
                // The field is checked again because a call to DismissDownloadProgressDialog
                // during DownloadApplicationUpdate clears it, and the dialog is then not shown.
                if (null != _downloadProgress)
                {
                    _downloadProgress.ShowDialog();
                }
            }
        }

        private static void DismissDownloadProgressDialog()
        {
            if (null != _downloadProgress)
            {
                // A new delegate for the same static method compares equal to the one added, so
                // this removes the handler that was subscribed.
                _downloadProgress.OnDownloadCancelled -= new DownloadProgressForm.DownloadCancelled(OnApplicationUpdateDownloadCancelled);

                // Close is marshalled to the dialog's own thread when the caller is on another
                // thread.
                if (_downloadProgress.InvokeRequired)
                {
                    _downloadProgress.Invoke(new MethodInvoker(() => { _downloadProgress.Close(); }));
                }
                else
                {
                    _downloadProgress.Close();
                }
                // Clearing the field makes later calls, and the error handler's check, do nothing.
                _downloadProgress = null;
            }
        }

        public static void OnApplicationUpdateDownloadError(string version, Exception theException)
        {
            // Acts only while a download dialog exists; if no dialog is open, the error is
            // ignored.
            if (null != _downloadProgress)
            {
                DismissDownloadProgressDialog();

                ApplicationDirector.AppUpdateManager.UpdateInterrupted = true;

                string err = null;
                switch (ApplicationDirector.AppUpdateManager.Type)
                {
                    case UpdateType.Mandatory:
                        {
                            err = LocalisedStringTable.MandatoryUpdateError;
                            // A failed mandatory update pauses syncing, and the pause menu item is
                            // set to match.
                            DomainDirector.NetworkAccessManager.TogglePause();
                            
                            if (SettingsFormInstance != null)
                            {
                                SettingsFormInstance.TogglePauseSyncingMenuItem(false);
                            }
                        }
                        break;
                    case UpdateType.Voluntary:
                        {
                            err = LocalisedStringTable.VoluntaryUpdateError;
                        }
                        break;
                }
                string message = String.Format(LocalisedStringTable.UpdateMessageTitle, ApplicationUtilities.AssemblyProduct);
                string errMessage = String.Format(err, ApplicationUtilities.AssemblyProduct);
                MessageBox.Show(errMessage, message, MessageBoxButtons.OK, MessageBoxIcon.Error);

                // Periodic checks restart and waiters on UpdateCompleteOrCancelled are released
                // before the UI is shown again.
                ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();
                ApplicationDirector.AppUpdateManager.UpdateCompleteOrCancelled.Set();

                ApplicationVisible(true);
            }
        }

        public static void OnConnectionRestored()
        {
            // Work is done only after an offline start. The flag is cleared on success, so later
            // calls skip this branch and only run RuniTunesWizard.
            if (DomainDirector.NetworkAccessManager.StartedOffline)
            {
                // Inside this branch StartedOffline is true, so the argument passed here is false.
                ApplicationDirector.AppUpdateManager.RetrieveConfiguration(!DomainDirector.NetworkAccessManager.StartedOffline);
                if (Exec.ActivateOnlineComponents())
                {
                    if (DomainDirector.NetworkAccessManager.StartedOffline)
                    {
                        // The status icon follows the same comms and pause rule as in
                        // InitializeUI.
                        SettingsFormInstance.StatusIcon = DomainDirector.NetworkAccessManager.IsCommsEnabled && DomainDirector.NetworkAccessManager.IsNotPaused ? DomainDirector.MappedDriveManager.RootStatus 
                            : RootStatusDisabled;

                        SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonLoggedIn);

                        if (null != DomainDirector.ProviderManager)
                        {
                            SettingsFormInstance.StatusIcon = DomainDirector.NetworkAccessManager.IsCommsEnabled && DomainDirector.NetworkAccessManager.IsNotPaused ? DomainDirector.MappedDriveManager.RootStatus 
                                : RootStatusDisabled;
                        }
                    }
                    DomainDirector.NetworkAccessManager.StartedOffline = false;
                }
                else //Not activated
                {
                    // When the online components are not activated, Exec is shut down and the
                    // process ends at once.
                    Log.LogDebug0("OnConnectionRestored: User Exited...");
                    Exec.Shutdown();
                    Application.Exit();
                    Environment.Exit(0);
                }
            }
  
            RuniTunesWizard();
        }

        private static void RuniTunesWizard()
        {
            Log.Logging.LogDebug0("Music_M", "Program.RuniTunesWizard");
            Log.Logging.LogDebug0("Music_M", "media upload limit (bytes) is :" + JalvaRia.SyncDrive.Infrastructure.SubstrateModel.InfrastructureDirector.PersistenceManager.Configuration.MediaUploadLimit);
            // The wizard is considered only when iTunes is installed, the media upload limit is
            // positive and the registry shows it has not run before.
            if (Utilities.iTunesInstalled
                && (JalvaRia.SyncDrive.Infrastructure.SubstrateModel.InfrastructureDirector.PersistenceManager.Configuration.MediaUploadLimit > 0)
                && (JalvaRia.SyncDrive.Infrastructure.SubstrateModel.InfrastructureDirector.PersistenceManager.Registry.iTunesRan == false))
            {
                //Check and set to avoid running the wizard on every start up
                JalvaRia.SyncDrive.Infrastructure.SubstrateModel.InfrastructureDirector.PersistenceManager.Registry.iTunesRan = true;

                // The registry flag is set before availability is checked, so the wizard is
                // attempted at most once even when iTunes turns out to be unavailable.
                bool itunesAvailable = global::UX.InteractionModel.Desktop.iTunesWizard.IsITunesAvailable;
                Log.Logging.LogDebug0("Music_M", "iTunes is Available :" + itunesAvailable);

                if (itunesAvailable)
                {
                    Log.Logging.LogDebug0("Music_M", "Launching UI....");
                    // The manager form is opened with the current user's usage from the provider
                    // manager's vault.
                    new global::UX.InteractionModel.Desktop.iTunesManager(DomainDirector.ProviderManager.Vault.User.usage).Show();
                }
            }
        }

        /// <summary>
        /// formatText must be a format string taking the product name as {0}.
        /// </summary>
        public static void OnMandatoryUpdateInterrupted(string formatText)
        {
            DismissDownloadProgressDialog();

            ApplicationDirector.AppUpdateManager.UpdateInterrupted = true;

            string message = String.Format(LocalisedStringTable.UpdateMessageTitle, ApplicationUtilities.AssemblyProduct);
            string mustUpdateMessage = String.Format(formatText, ApplicationUtilities.AssemblyProduct);

            MessageBox.Show(mustUpdateMessage, message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Unlike the download-error path, this does not signal UpdateCompleteOrCancelled;
            // OnApplicationUpdateDownloadCancelled does that after calling it.
            ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();

            ApplicationVisible(true);
        }

        /// <summary>
        /// A declined mandatory update ends the program: at once when signed in, otherwise
        /// through ExitASAP before sign-in.
        /// </summary>
        public static void ExitForDeclinedMandatoryUpdate()
        {
            // Before activation, setting ExitASAP makes InitializeUI end the process in place of
            // Exec.Activate.
            if (Exec.Activated)
            {
                Exit();
            }
            else
            {
                ExitASAP = true;
            }
        }

        public static void OnApplicationUpdateDownloadCancelled()
        {
            Log.LogDebug0("OnAppUpdateDownloadCancelled");
            // The download is cancelled first, before any dialog is dismissed or message shown.
            ApplicationDirector.AppUpdateManager.CancelAppUpdate();

            switch (ApplicationDirector.AppUpdateManager.Type)
            {
                // A cancelled voluntary update tells the user where to start the update later,
                // restarts the periodic checks and shows the UI again.
                case UpdateType.Voluntary:
                    {
                        DismissDownloadProgressDialog();

                        ApplicationDirector.AppUpdateManager.UpdateInterrupted = true;

                        string message = String.Format(LocalisedStringTable.UpdateMessageTitle, ApplicationUtilities.AssemblyProduct);
                        MessageBox.Show(LocalisedStringTable.InformUserUpdateMenuItem, message, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        
                        ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();

                        ApplicationVisible(true);
                    }
                    break;
                case UpdateType.Mandatory:
                    {
                        // A cancelled mandatory update shows the interrupted warning and then ends
                        // the program, at once or through ExitASAP.
                        OnMandatoryUpdateInterrupted(LocalisedStringTable.WarningCancelledMandatoryUpdate);
                        ExitForDeclinedMandatoryUpdate();
                    }
                    break;
            }
            // Waiters are released for both update types once the cancel has been handled.
            ApplicationDirector.AppUpdateManager.UpdateCompleteOrCancelled.Set();
        }

        public static void OnApplicationUpdateDownloaded(string installer, string version)
        {
            try
            {
                // The UI is hidden before the installer starts; on success it is never shown again
                // in this process.
                ApplicationVisible(false);
                System.Diagnostics.Process.Start(installer);

                // The version is stored only after Process.Start returns without throwing.
                JalvaRia.SyncDrive.Infrastructure.SubstrateModel.InfrastructureDirector.PersistenceManager.Registry.UpdateVersion = version;
            }
            catch (Exception ex)
            {
                Log.LogError("Cannot start installer", ex);
                // Reported as a failed update; the program keeps running.
                OnApplicationUpdateDownloadError(version, ex);
                return;
            }
            // The dialog is closed only after the installer has started.
            DismissDownloadProgressDialog();

            // The app gets suspended here so it can be uninstalled!
            if (Exec.Activated)
            {
                Exit();
            }
            else
            {
                // A voluntary update finished before activation sets nothing, so the program goes
                // on to activate normally.
                if (UpdateType.Mandatory == ApplicationDirector.AppUpdateManager.Type)
                {
                    ExitASAP = true;
                }
            }
        }

        /// <summary>
        /// Shows or hides the tray icon, the settings form and the login form together, and works
        /// from any thread by marshalling to each form's thread.
        /// </summary>
        public static void ApplicationVisible(bool state)
        {
            if (null != SettingsFormInstance)
            {
                // must be in an if condition, so it won't be null check again,
                // because it could be private thread, instance was destroyed
                SettingsFormInstance.SystemTray.Visible = state;
                if (state == false)
                {
                    // Hiding saves the form's visibility so that showing restores it. Example: an
                    // open settings form is hidden, then made visible again; a form that was
                    // hidden stays hidden.
                    _oldUIVisibleState = SettingsFormInstance.Visible;
                }

                if (SettingsFormInstance.InvokeRequired)
                {
                    SettingsFormInstance.Invoke(new MethodInvoker(() => { SettingsFormInstance.Visible = (state)?_oldUIVisibleState:false; }));
                }
                else
                {
                    SettingsFormInstance.Visible = (state) ? _oldUIVisibleState : false;
                }
            }
            if (null != LoginFormInstance)
            {
                if (LoginFormInstance.InvokeRequired)
                {
                    // The login form simply follows state, with no saved previous value.
                    LoginFormInstance.Invoke(new MethodInvoker(() => { LoginFormInstance.Visible = state; }));
                }
                else
                {
                    LoginFormInstance.Visible = state;
                }
            }
        }

    }

    /// <summary>
    /// Tab control whose tab headers are suppressed at run time while it behaves as a normal tab
    /// control in the designer.
    /// </summary>
    class HiddenTabControl : TabControl
    {
        // stop the tabcontrol rendering its tab headers
        protected override void WndProc(ref Message m)
        {
            // The designer check lets the message reach the base handler in design mode, so the
            // headers remain visible while editing.
            if ((m.Msg == 0x1328) && (!DesignMode))
            {
                // TCM_ADJUSTRECT
                m.Result = (IntPtr)(1);
            }
            else
            {
                // Every other message, and this one in design mode, gets the default tab-control
                // handling.
                base.WndProc(ref m);
            }
        }
    }
}

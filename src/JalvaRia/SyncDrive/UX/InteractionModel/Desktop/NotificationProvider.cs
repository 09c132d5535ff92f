/*
 * Turns sync-engine, drive, filter and login events into system-tray icon changes and balloon
 * messages on the settings form. Activate hooks the static handlers onto those events and reads
 * the repeat interval from configuration. Static flags and timestamps shared between handlers stop
 * balloons from repeating. A flag blocks a repeat until another handler clears it, and a timestamp
 * enforces a minimum gap between balloons. NotificationObserver routes too-large-folder feature
 * events to the matching handler.
 */
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using System;
using System.Windows.Forms;
using Infrastructure.SubstrateModel;
using System.Globalization;
using System.Threading;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    public static class NotificationProvider
    {
        /// <summary>
        /// While set, NotificationForOnRootStatus shows ErrorIcon and the connection-error tooltip
        /// instead of the reported status.
        /// </summary>
        static bool _connectionlost = false;
        
        /// <summary>
        /// Re-armed by NotificationForOnChangeProcessingStarted and whenever usage falls back to or
        /// below the warning level.
        /// </summary>
        static bool _warnedStorageLevel = false;
        /// <summary>
        /// Set after a new-files balloon and cleared only by
        /// NotificationForOnChangeProcessingStarted.
        /// </summary>
        static bool _notifiedOfNewFiles = false;
        /// <summary>
        /// Nothing in this class clears this flag once it has been set.
        /// </summary>
        static bool _notifiedOfOutOfSpace = false;
        /// <summary>
        /// Blocks repeated offline balloons until NotificationForOnConnectionRestored clears it.
        /// </summary>
        static bool _notifiedOfNetworkLoss = false;
        /// <summary>
        /// These timestamps start at default(DateTime), year 1, which the handlers read as "never
        /// shown".
        /// </summary>
        static DateTime _lastStorageWarning;
        static DateTime _lastnotificationOfNewFiles;
        static DateTime _lastnotificationOfOutOfSpace;
        /// <summary>
        /// Assigned to StatusIcon in place of a status code while the connection is lost.
        /// </summary>
        static int ErrorIcon = -1;
        /// <summary>
        /// Minimum gap in milliseconds between repeats of the same balloon; 10 minutes is 600,000
        /// ms until Activate replaces it with the configured interval.
        /// </summary>
        static long NotificationWarningPeriod = 10 * 60 * 1000;


        /// <summary>
        /// Clears both loss flags so the next loss shows a balloon again. The icon returns to the
        /// root status, or to paused if comms are disabled or paused.
        /// </summary>
        public static void NotificationForOnConnectionRestored()
        {
            _connectionlost = false;
            _notifiedOfNetworkLoss = false;
            Program.SettingsFormInstance.StatusIcon = DomainDirector.NetworkAccessManager.IsCommsEnabled && DomainDirector.NetworkAccessManager.IsNotPaused ? DomainDirector.MappedDriveManager.RootStatus : DBConstants.SQLDB_STATUS_PAUSED;
        }

        /// <summary>
        /// Only the first call after a restore changes the icon and tooltip and shows the offline
        /// balloon.
        /// </summary>
        public static void NotificationForOnConnectionLost()
        {
            if (!_notifiedOfNetworkLoss)
            {
                _connectionlost = true;
                Program.SettingsFormInstance.StatusIcon = ErrorIcon;
                Program.SettingsFormInstance.SystemTray.Text = System.Windows.Forms.Application.ProductName + LocalisedStringTable.ConnectionError;
                Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonOffline);
                _notifiedOfNetworkLoss = true;
            }
        }
        public static void NotificationForOnUserLoggedOut()
        {
            Program.SettingsFormInstance.StatusIcon = DBConstants.SQLDB_STATUS_PAUSED;
            Program.SettingsFormInstance.SystemTray.Text = System.Windows.Forms.Application.ProductName + ": Logged out";
            Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonOffline);
        }

        /// <summary>
        /// The settings form can be null here, so the balloon is skipped rather than failing.
        /// </summary>
        public static void NotificationForPausedOnMobileBroadband()
        {
            if (Program.SettingsFormInstance != null)
            {
                Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.ePausedOnMobileBroadband);
            }
        }

        public static void NotificationForPausedWhileRoaming()
        {
            if (Program.SettingsFormInstance != null)
            {
                Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.ePausedWhileRoaming);
            }
        }

        /// <summary>
        /// Needs both the flag to be clear and the period to have passed. For example, with a
        /// 10-minute period, a balloon at 12:00 blocks repeats until change processing restarts,
        /// and even then none can appear before 12:10.
        /// </summary>
        public static void NotificationForOnFileDownloaded()
        {
            if (!_notifiedOfNewFiles)
            {
                DateTime now = DateTime.Now;
                // The year-1 test lets the very first call through whatever the period.
                if (((now - _lastnotificationOfNewFiles).TotalMilliseconds >= NotificationWarningPeriod) || (_lastnotificationOfNewFiles.Year == 1))
                {
                    _lastnotificationOfNewFiles = now;
                    Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonNewFiles);
                    _lastnotificationOfNewFiles = now;
                    _notifiedOfNewFiles = true;
                }
            }
        }

        /// <summary>
        /// Gated the same way as new files, but because its flag is never cleared, later calls do
        /// nothing after the first balloon.
        /// </summary>
        public static void NotificationForOutOfSpaceDetected(String filename)
        {
            if (!_notifiedOfOutOfSpace)
            {
                DateTime now = DateTime.Now;
                if (((now - _lastnotificationOfOutOfSpace).TotalMilliseconds >= NotificationWarningPeriod) || (_lastnotificationOfOutOfSpace.Year == 1))
                {
                    _lastnotificationOfOutOfSpace = now;
                    Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonOutOfSpace);
                    _lastnotificationOfOutOfSpace = now;
                    _notifiedOfOutOfSpace = true;
                }
            }
        }

        /// <summary>
        /// Shows a fixed balloon when the minifilter reports local storage is available again.
        /// </summary>
        private static void NotificationforLocalStorageNowAvailable(Usage usage, long usageReported)
        {
            Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBallonLocalStorageNowAvailable);
        }

        private static void NotificationForLocalStorageLimitReached(Usage usage, long usageReported)
        {
            Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBallonLocalStorageLimitReached);
        }

        /// <summary>
        /// Sets the calling thread's UI culture from the registry setting, if one exists, before
        /// building the localised text.
        /// </summary>
        public static void NotificationForBackupOfTooLargeFolderDisallowed(BackupOfTooLargeFolderDisallowedFeatureEvent featureEvent)
        {
            var culture = InfrastructureDirector.PersistenceManager.Registry.Culture;
            if (!string.IsNullOrEmpty(culture))
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            }
            // The format arguments are the product name, the cloud free space and the folder size,
            // each formatted as a byte size.
            string extraText = String.Format(LocalisedStringTable.SelectedFolderIsTooLargeExtraText, ApplicationUtilities.AssemblyProduct, ApplicationUtilities.FormatSizeAsBytes((ulong)featureEvent.CloudFreeSpace), ApplicationUtilities.FormatSizeAsBytes((ulong)featureEvent.DirectorySize));
            Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBallonBackupOfTooLargeFolderDisallowed, extraText);
        }

        /// <summary>
        /// Re-arms the capacity and new-files balloons at the start of each change-processing pass.
        /// </summary>
        public static void NotificationForOnChangeProcessingStarted()
        {
            _warnedStorageLevel = false;
            _notifiedOfNewFiles = false;
        }

        /// <summary>
        /// Any exception is logged and swallowed, so a failure here never reaches the engine that
        /// raised the event.
        /// </summary>
        public static void NotificationForOnUsageChanged(Usage usage)
        {
            // This function checks for usage exceeding the specified thresholds and creates the appropriate alert 
            Log.LogDebug0("Entering NotificationForOnUsageChanged");
            try
            {
                // The usage is cached first, and the percentage is read from the drive manager
                // afterwards.
                InfrastructureDirector.PersistenceManager.CacheUsage(ref usage);
                float percentage = DomainDirector.MappedDriveManager.StoragePercentage;
                Log.LogDebug2("Usage changed to: " + String.Format("{0:0.00}", percentage) + "%");
                // For example, with a warning level of 90, usage of 92.5% warns once. If usage
                // then drops to 85%, the flag re-arms, and the next rise above 90 can warn again
                // once the period has passed.
                if (percentage > InfrastructureDirector.PersistenceManager.Configuration.GetUpgradeWarningLevelPercentage())
                {
                    if (!_warnedStorageLevel)
                    {
                        DateTime now = DateTime.Now;
                        if (((now - _lastStorageWarning).TotalMilliseconds >= NotificationWarningPeriod) || (_lastStorageWarning.Year == 1))
                        {
                            // The timestamp and flag are set even when the form is closed, so the
                            // warning counts as given.
                            if (Program.SettingsFormInstance != null)
                            {
                                Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonWarningCapacity);
                            }
                            _lastStorageWarning = now;
                            _warnedStorageLevel = true;
                        }
                    }
                }
                else
                {
                    _warnedStorageLevel = false; // Allow this message for the next threshold is exceeded
                }
            }
            catch (Exception e)
            {
                Log.LogDebug0("NotificationForOnUsageChanged exception = " + e.ToString());
            }
        }

        /// <summary>
        /// The reported status is overridden in a fixed order: paused if comms are off or paused,
        /// paused if there is no session, then ErrorIcon while the connection is lost.
        /// </summary>
        public static void NotificationForOnRootStatus(long status)
        {
            Log.LogDebug2("Root status changed to " + ProviderManager.StatusToString(status));
            // The UI can be closed while many other components and threads continue to run
            if (Program.SettingsFormInstance != null)
            {
                status = DomainDirector.NetworkAccessManager.IsCommsEnabled && DomainDirector.NetworkAccessManager.IsNotPaused ? status : DBConstants.SQLDB_STATUS_PAUSED;
                status = DomainDirector.NetworkAccessManager.DVSessionActive ? status : DBConstants.SQLDB_STATUS_PAUSED;

                Program.SettingsFormInstance.StatusIcon = _connectionlost ? ErrorIcon : status;
                if (_connectionlost)
                {
                    Program.SettingsFormInstance.SystemTray.Text = System.Windows.Forms.Application.ProductName + LocalisedStringTable.ConnectionError;
                }
            }
        }

        /// <summary>
        /// Applies the registry culture first, as in the too-large-folder handler, then shows the
        /// balloon with empty extra text.
        /// </summary>
        public static void NotificationForApplicationUpdateAvailable()
        {
            var culture = InfrastructureDirector.PersistenceManager.Registry.Culture;
            if (!string.IsNullOrEmpty(culture))
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            }
            Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonApplicationUpdateAvailable,"");
        }

        /// <summary>
        /// Handlers are added with +=, so a second call would make each of them fire twice.
        /// </summary>
        public static void Activate()
        {
            DomainDirector.MappedDriveManager.OnRootStatus += NotificationForOnRootStatus;
            DomainDirector.SyncDriveEngine.OnChangeProcessingStarted += NotificationForOnChangeProcessingStarted;
            DomainDirector.SyncDriveEngine.OnFileDownloaded += NotificationForOnFileDownloaded;
            DomainDirector.SyncDriveEngine.OnUsageChanged += NotificationForOnUsageChanged;
            DomainDirector.SyncDriveEngine.OnConnectionLost += NotificationForOnConnectionLost;
            DomainDirector.SyncDriveEngine.OnConnectionRestored += NotificationForOnConnectionRestored;
            DomainDirector.SyncDriveEngine.OnOutOfSpaceDetected += NotificationForOutOfSpaceDetected;
            DomainDirector.MinifilterCommsManager.OnLocalStorageLimitReached += NotificationForLocalStorageLimitReached;
            DomainDirector.MinifilterCommsManager.OnLocalStorageNowAvailable += NotificationforLocalStorageNowAvailable;
            ApplicationDirector.AuthManager.OnUserLoggedOut += NotificationForOnUserLoggedOut;
            // With no configuration, the interval falls back to 1 minute (60,000 ms). A configured
            // 5 minutes gives 300,000 ms.
            int notificationWarningMinutes = InfrastructureDirector.PersistenceManager.Configuration == null ? 1 : InfrastructureDirector.PersistenceManager.Configuration.GetPopupWarningIntervalMinutes();
            NotificationWarningPeriod = notificationWarningMinutes * 60 * 1000;
        }
    }

    /// <summary>
    /// Only acts on BackupOfTooLargeFolderDisallowedFeatureEvent; completion, errors and all other
    /// event types are ignored.
    /// </summary>
    public class NotificationObserver : IObserver<IFeatureEvent>
    {
        public void OnCompleted() { }

        public void OnError() { }

        void IObserver<IFeatureEvent>.OnError(Exception error) { }

        public void OnNext(IFeatureEvent t)
        {
            if (t is BackupOfTooLargeFolderDisallowedFeatureEvent)
            {
                NotificationProvider.NotificationForBackupOfTooLargeFolderDisallowed((BackupOfTooLargeFolderDisallowedFeatureEvent)t);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml.Linq;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.UX.InteractionModel.Desktop;
using Xunit;
using LocalisedStringTable = global::Infrastructure.SubstrateModel.LocalisedStringTable;

// The program keeps its state in statics (directors, registry root, tray form), so the tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncDrive.Tests
{
    /// <summary>
    /// What the tray tests share: the string table, a registry root of their own, a configuration
    /// (capacity warning above 85 %, no gap between balloons, modem polled every 100 ms) and the
    /// tray form as Program holds it. Needs a display (xvfb-run).
    /// </summary>
    public static class Tray
    {
        static Tray()
        {
            Init();
            StringTable.Initialise();
            LocalisedStringTable.SetLanguage(new RegistryProvider().Language);
            XDocument carriers = XDocument.Parse("<carriers><carrier OpCo='ie' Name='SyncDrive' country='IE' MCC='272'"
                + " registrationURL='r' browseRegistration='true' service='s' serviceURL='http://127.0.0.1:1' helpURL='h' tandcURL='t'/></carriers>");
            XDocument config = XDocument.Parse("<config><urlEndpoints><dvendpoint>/dv</dvendpoint><atpendpoint>/auth</atpendpoint></urlEndpoints>"
                + "<upgradeStoragePercentage>0.85</upgradeStoragePercentage><popupwarningintervalminutes>0</popupwarningintervalminutes>"
                + "<fallbacksettings>100</fallbacksettings></config>");
            SNCConfig snc = new SNCConfig("SyncDrive");
            snc.LoadCarrierDetails(ref carriers, "ie");
            snc.LoadConfigDetails(ref config);
            InfrastructureDirector.PersistenceManager.LoadConfig(snc);
            Program.SettingsFormInstance = new SettingsForm();
            NotificationProvider.Activate();
        }

        public static SettingsForm Form
        {
            get { return Program.SettingsFormInstance; }
        }

        public static void Init()
        {
            TestEnvironment.Init();
            Log.Logging = null;
            RegistryProvider.SyncDriveRootKey = @"Software\JalvaRia\TrayTest";
        }

        /// <summary>
        /// The text of the balloon shown since the last call ("" for none).
        /// </summary>
        public static string TakeBalloon()
        {
            Application.DoEvents();
            string text = Form.SystemTray.BalloonTipText;
            Form.SystemTray.BalloonTipText = "";
            return text;
        }

        /// <summary>
        /// The text of the next balloon ("" if none comes within five seconds).
        /// </summary>
        public static string WaitForBalloon()
        {
            WaitFor(() => Form.SystemTray.BalloonTipText.Length > 0);
            return TakeBalloon();
        }

        /// <summary>
        /// Runs the form's messages until the condition holds; false after five seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000)
                    return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Application.DoEvents();
            return true;
        }

        /// <summary>
        /// The tray's tooltip for a status text (the program's product name, then the status).
        /// </summary>
        public static string Tooltip(string status)
        {
            return ApplicationUtilities.AssemblyProduct + ": " + status;
        }
    }

    public class TrayTests
    {
        public TrayTests()
        {
            Tray.Init();
            TakeBalloon();
            NetworkAccessManager network = DomainDirector.NetworkAccessManager;
            network.DVSessionActive = true;
            network.EnableComms();
            if (!network.IsNotPaused)
                network.TogglePause();
            NotificationProvider.NotificationForOnConnectionRestored();
        }

        private static string TakeBalloon()
        {
            return Tray.TakeBalloon();
        }

        private static string TrayText
        {
            get { return Tray.Form.SystemTray.Text; }
        }

        [Fact]
        public void TrayIconFollowsTheDriveStatusWhileAFileSyncs()
        {
            DomainDirector.MappedDriveManager._db_OnRootStatus(DBConstants.SQLDB_STATUS_PENDING);
            Assert.Equal(Tray.Tooltip(LocalisedStringTable.SyncPending), TrayText);
            DomainDirector.MappedDriveManager._db_OnRootStatus(DBConstants.SQLDB_STATUS_PROGRESS);
            Assert.Equal(Tray.Tooltip(LocalisedStringTable.SyncProgress), TrayText);
            DomainDirector.MappedDriveManager._db_OnRootStatus(DBConstants.SQLDB_STATUS_SYNCED);
            Assert.Equal(Tray.Tooltip(LocalisedStringTable.SyncComplete), TrayText);
            Assert.NotNull(Tray.Form.SystemTray.Icon);
        }

        [Fact]
        public void PausedCommsOffOrNoSessionShowPausedWhateverTheStatus()
        {
            DomainDirector.NetworkAccessManager.TogglePause();
            NotificationProvider.NotificationForOnRootStatus(DBConstants.SQLDB_STATUS_PROGRESS);
            Assert.Equal(Tray.Tooltip(LocalisedStringTable.SyncPaused), TrayText);
            DomainDirector.NetworkAccessManager.TogglePause();
            DomainDirector.NetworkAccessManager.DisableComms();
            NotificationProvider.NotificationForOnRootStatus(DBConstants.SQLDB_STATUS_PENDING);
            Assert.Equal(Tray.Tooltip(LocalisedStringTable.SyncPaused), TrayText);
            DomainDirector.NetworkAccessManager.EnableComms();
            DomainDirector.NetworkAccessManager.DVSessionActive = false;
            NotificationProvider.NotificationForOnRootStatus(DBConstants.SQLDB_STATUS_SYNCED);
            Assert.Equal(Tray.Tooltip(LocalisedStringTable.SyncPaused), TrayText);
        }

        [Fact]
        public void ALostConnectionShowsTheErrorUntilRestored()
        {
            NotificationProvider.NotificationForOnConnectionLost();
            Assert.Equal(LocalisedStringTable.OfflineNotification, TakeBalloon());
            NotificationProvider.NotificationForOnRootStatus(DBConstants.SQLDB_STATUS_SYNCED);
            Assert.Equal(ApplicationUtilities.AssemblyProduct + LocalisedStringTable.ConnectionError, TrayText);
            NotificationProvider.NotificationForOnConnectionLost();
            Assert.Equal("", TakeBalloon());

            NotificationProvider.NotificationForOnConnectionRestored();
            NotificationProvider.NotificationForOnRootStatus(DBConstants.SQLDB_STATUS_SYNCED);
            Assert.Equal(Tray.Tooltip(LocalisedStringTable.SyncComplete), TrayText);
        }

        [Fact]
        public void OutOfSpaceShowsOncePerProcess()
        {
            NotificationProvider.NotificationForOutOfSpaceDetected("a.txt");
            Assert.Equal(LocalisedStringTable.msgOutOfSpace, TakeBalloon());
            NotificationProvider.NotificationForOnChangeProcessingStarted();
            NotificationProvider.NotificationForOutOfSpaceDetected("b.txt");
            Assert.Equal("", TakeBalloon());
        }

        [Fact]
        public void CapacityWarningShowsAboveTheLevelOnceUntilUsageDropsToIt()
        {
            Assert.Equal("", UsageAt(85));
            Assert.Equal(LocalisedStringTable.RunningOutOfSpace, UsageAt(86));
            Assert.Equal("", UsageAt(95));
            Assert.Equal("", UsageAt(85));
            Assert.Equal(LocalisedStringTable.RunningOutOfSpace, UsageAt(90));
        }

        [Fact]
        public void PopupNotificationsOffShowNoBalloon()
        {
            new RegistryProvider().EnablePopupNotifications = false;
            try
            {
                Tray.Form.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonNewFiles);
                Assert.Equal("", TakeBalloon());
            }
            finally
            {
                new RegistryProvider().EnablePopupNotifications = true;
            }
        }

        private static string UsageAt(long percent)
        {
            Usage usage = new Usage { total = percent, allowed = 100 };
            DomainDirector.MinifilterCommsManager.Usage = usage;
            NotificationProvider.NotificationForOnUsageChanged(usage);
            return TakeBalloon();
        }
    }
}

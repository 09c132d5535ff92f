using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml.Linq;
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

namespace SyncDrive.Tests
{
    /// <summary>
    /// What the tray tests share: the string table, the program's registry root, a configuration
    /// (the signed-in program's if it runs in this process, else one with the modem polled every
    /// 100 ms) and the tray form as Program holds it. Needs a display (xvfb-run).
    /// </summary>
    public static class Tray
    {
        static Tray()
        {
            Init();
            StringTable.Initialise();
            LocalisedStringTable.SetLanguage(new RegistryProvider().Language);
            if (InfrastructureDirector.PersistenceManager.Configuration == null)
            {
                XDocument carriers = XDocument.Parse("<carriers><carrier OpCo='ie' Name='SyncDrive' country='IE' MCC='272'"
                    + " registrationURL='r' browseRegistration='true' service='s' serviceURL='http://127.0.0.1:1' helpURL='h' tandcURL='t'/></carriers>");
                XDocument config = XDocument.Parse("<config><urlEndpoints><dvendpoint>/dv</dvendpoint><atpendpoint>/auth</atpendpoint></urlEndpoints>"
                    + "<fallbacksettings>100</fallbacksettings></config>");
                SNCConfig snc = new SNCConfig("SyncDrive");
                snc.LoadCarrierDetails(ref carriers, "ie");
                snc.LoadConfigDetails(ref config);
                InfrastructureDirector.PersistenceManager.LoadConfig(snc);
            }
            Program.SettingsFormInstance = new SettingsForm();
        }

        public static SettingsForm Form
        {
            get { return Program.SettingsFormInstance; }
        }

        public static void Init()
        {
            TestEnvironment.Init();
            RegistryProvider.SyncDriveRootKey = PathManager.GetRegistryPath();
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
        /// The text of the next balloon ("" if none comes within ten seconds).
        /// </summary>
        public static string WaitForBalloon()
        {
            WaitFor(() => Form.SystemTray.BalloonTipText.Length > 0);
            return TakeBalloon();
        }

        /// <summary>
        /// Runs the form's messages until the condition holds; false after ten seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 10000)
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
            return Application.ProductName + ": " + status;
        }
    }

    public class TrayTests : IDisposable
    {
        private readonly bool _sessionActive = DomainDirector.NetworkAccessManager.DVSessionActive;

        public TrayTests()
        {
            Tray.Init();
            TakeBalloon();
            DomainDirector.NetworkAccessManager.DVSessionActive = true;
            NotificationProvider.NotificationForOnConnectionRestored();
        }

        /// <summary>
        /// Leaves syncing on, as a signed-in program running in this process needs it.
        /// </summary>
        public void Dispose()
        {
            NetworkAccessManager network = DomainDirector.NetworkAccessManager;
            network.DVSessionActive = _sessionActive;
            network.EnableComms();
            if (!network.IsNotPaused)
                network.TogglePause();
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
            NotificationProvider.NotificationForOnRootStatus(DBConstants.SQLDB_STATUS_PENDING);
            Assert.Equal(Tray.Tooltip(LocalisedStringTable.SyncPending), TrayText);
            NotificationProvider.NotificationForOnRootStatus(DBConstants.SQLDB_STATUS_PROGRESS);
            Assert.Equal(Tray.Tooltip(LocalisedStringTable.SyncProgress), TrayText);
            NotificationProvider.NotificationForOnRootStatus(DBConstants.SQLDB_STATUS_SYNCED);
            Assert.Equal(Tray.Tooltip(LocalisedStringTable.SyncComplete), TrayText);
            Assert.NotNull(Tray.Form.SystemTray.Icon);
        }

        [Fact]
        public void PausedOrCommsOffShowPausedAndNoSessionLoggedOutWhateverTheStatus()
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
            Assert.Equal(Tray.Tooltip("Logged out"), TrayText);
        }

        [Fact]
        public void ALostConnectionShowsTheErrorUntilRestored()
        {
            NotificationProvider.NotificationForOnConnectionLost();
            Assert.Equal(LocalisedStringTable.OfflineNotification, TakeBalloon());
            NotificationProvider.NotificationForOnRootStatus(DBConstants.SQLDB_STATUS_SYNCED);
            Assert.Equal(Application.ProductName + LocalisedStringTable.ConnectionError, TrayText);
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
        public void CapacityWarningShowsAboveTheLevelOnceAndNotAgainWithinThePopupInterval()
        {
            Assert.Equal("", UsageAt(85));
            Assert.Equal(LocalisedStringTable.RunningOutOfSpace, UsageAt(86));
            Assert.Equal("", UsageAt(95));
            Assert.Equal("", UsageAt(85));
            Assert.Equal("", UsageAt(90));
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

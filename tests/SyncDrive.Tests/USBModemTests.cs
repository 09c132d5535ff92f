using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using Xunit;
using LocalisedStringTable = global::Infrastructure.SubstrateModel.LocalisedStringTable;

namespace SyncDrive.Tests
{
    /// <summary>
    /// The USB modem job through USBModemManager with the stand-in vendor assembly (beside the
    /// test host): the modem's state is written to the stand-in's file, the manager raises its
    /// events and SysTrayUSBModemObserver turns comms off and on and shows the balloons.
    /// </summary>
    public class USBModemTests : IDisposable
    {
        private readonly string _modemFile = Path.Combine(TestEnvironment.Root, "modem");
        private readonly USBModemManager _programModem = ApplicationDirector.USBModemManager;
        private readonly MySubject _events = new MySubject();
        private readonly USBModemManager _modem = new USBModemManager();
        private readonly RegistryProvider _registry;
        private readonly bool _pauseOnModem;
        private readonly bool _pauseWhileRoaming;

        public USBModemTests()
        {
            Tray.Init();
            Tray.TakeBalloon();
            _registry = new RegistryProvider();
            Environment.SetEnvironmentVariable("SYNCDRIVE_MODEM", _modemFile);
            _pauseOnModem = _registry.PauseSyncOnUsingUSBModem;
            _pauseWhileRoaming = _registry.PauseSyncWhenRoaming;
            _registry.PauseSyncOnUsingUSBModem = true;
            _registry.PauseSyncWhenRoaming = true;
            DomainDirector.NetworkAccessManager.EnableComms();
            ApplicationDirector.GetCurrent().USBModemManagerInstance = _modem;
            _events.Subscribe(new global::SyncDrive.SysTrayUSBModemObserver());
            _modem.Initialize(_events, _events);
        }

        /// <summary>
        /// Puts back the program's modem manager and pause settings, with no modem and syncing on.
        /// </summary>
        public void Dispose()
        {
            _modem.Dispose();
            _registry.PauseSyncOnUsingUSBModem = _pauseOnModem;
            _registry.PauseSyncWhenRoaming = _pauseWhileRoaming;
            Environment.SetEnvironmentVariable("SYNCDRIVE_MODEM", null);
            ApplicationDirector.GetCurrent().USBModemManagerInstance = _programModem;
            DomainDirector.NetworkAccessManager.UsingModem = false;
            DomainDirector.NetworkAccessManager.EnableComms();
        }

        private static bool SyncAllowed
        {
            get { return DomainDirector.NetworkAccessManager.IsCommsEnabled; }
        }

        /// <summary>
        /// Starts the modem as the program does (Exec activates it, the tray then locks the event
        /// stream and asks for the notification) with the modem in the given state.
        /// </summary>
        private void Start(string modem)
        {
            Switch(modem);
            _modem.Activate();
            _events.Initialized = true;
            _modem.ShowUSBModemNotificationIfNeeded();
        }

        /// <summary>
        /// Lets the modem be polled twice more (the first of the config's fallback periods).
        /// </summary>
        private static void WaitForPolls()
        {
            string periods = InfrastructureDirector.PersistenceManager.Configuration.GetFallbackSettings();
            System.Threading.Thread.Sleep(2 * int.Parse(periods.Split(',')[0]) + 100);
        }

        private void Switch(string modem)
        {
            File.WriteAllText(_modemFile, modem);
        }

        [Fact]
        public void SyncPausesOnMobileBroadbandAndWhileRoaming()
        {
            Start("none");
            Assert.True(SyncAllowed);
            Assert.False(_modem.DeviceConnected);

            Switch("connected");
            Assert.True(Tray.WaitFor(() => !SyncAllowed));
            Assert.True(DomainDirector.NetworkAccessManager.UsingModem);
            Assert.Equal(LocalisedStringTable.SyncingBackupsPausedOnMobileBroadband, Tray.WaitForBalloon());
            WaitForPolls();
            Assert.Equal("", Tray.TakeBalloon());
            Assert.False(SyncAllowed);

            Switch("none");
            Assert.True(Tray.WaitFor(() => SyncAllowed));

            _registry.PauseSyncOnUsingUSBModem = false;
            Switch("roaming");
            Assert.True(Tray.WaitFor(() => !SyncAllowed));
            Assert.Equal(LocalisedStringTable.SyncingBackupsPausedWhileRoaming, Tray.WaitForBalloon());
        }

        [Fact]
        public void AModemConnectedAtStartPausesAndWarnsOnceTheTrayIsUp()
        {
            Switch("connected");
            _modem.Activate();
            Assert.True(_modem.DeviceConnected);
            Assert.True(SyncAllowed);

            _events.Initialized = true;
            Assert.True(Tray.WaitFor(() => !SyncAllowed));
            Assert.Equal("", Tray.TakeBalloon());

            _modem.ShowUSBModemNotificationIfNeeded();
            Assert.Equal(LocalisedStringTable.SyncingBackupsPausedOnMobileBroadband, Tray.WaitForBalloon());
        }

        [Fact]
        public void BroadbandPauseComesBeforeTheRoamingOne()
        {
            Start("roaming");
            Assert.True(Tray.WaitFor(() => !SyncAllowed));
            Assert.Equal(LocalisedStringTable.SyncingBackupsPausedOnMobileBroadband, Tray.WaitForBalloon());
        }

        [Fact]
        public void WithoutThePauseSettingsTheModemLeavesSyncOn()
        {
            _registry.PauseSyncOnUsingUSBModem = false;
            _registry.PauseSyncWhenRoaming = false;
            Start("roaming");
            Assert.True(_modem.DeviceConnected);
            WaitForPolls();
            Assert.True(SyncAllowed);
            Assert.Equal("", Tray.TakeBalloon());
        }

        [Fact]
        public void ResumeDuringAModemPauseOpensTheMobileTabAndSyncResumesWhenTheModemGoes()
        {
            Start("connected");
            Assert.True(Tray.WaitFor(() => !SyncAllowed));
            Tray.Form.SystemTray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == LocalisedStringTable.msgResumeSyncing).PerformClick();
            Assert.True(Tray.Form.Visible);
            Assert.Equal(LocalisedStringTable.mobileTabPage, Tray.Form.mainTabControl.SelectedTab.Text);
            Tray.Form.Hide();

            Switch("none");
            Assert.True(Tray.WaitFor(() => SyncAllowed));
            Assert.True(DomainDirector.NetworkAccessManager.IsNotPaused);
        }

        [Fact]
        public void AModemThatGoesAwayWarnsAgainWhenItComesBack()
        {
            Start("connected");
            Tray.WaitForBalloon();
            Switch("none");
            Assert.True(Tray.WaitFor(() => SyncAllowed));
            Switch("connected");
            Assert.Equal(LocalisedStringTable.SyncingBackupsPausedOnMobileBroadband, Tray.WaitForBalloon());
            Assert.False(SyncAllowed);
        }
    }
}

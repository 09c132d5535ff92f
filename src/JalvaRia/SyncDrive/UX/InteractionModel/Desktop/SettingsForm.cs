using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem;
using UX.InteractionModel.Desktop;
using LocalisedStringTable = global::Infrastructure.SubstrateModel.LocalisedStringTable;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    using Application = System.Windows.Forms.Application;

    /// <summary>
    /// The tray icon with its menu and balloons, and the settings window behind it (general,
    /// backup, mobile, proxy and music tabs).
    /// </summary>
    public class SettingsForm : Form
    {
        public enum balloonType
        {
            eBalloonLoggedIn,
            eBalloonOffline,
            ePausedOnMobileBroadband,
            ePausedWhileRoaming,
            eBalloonNewFiles,
            eBalloonOutOfSpace,
            eBallonLocalStorageNowAvailable,
            eBallonLocalStorageLimitReached,
            eBallonBackupOfTooLargeFolderDisallowed,
            eBalloonWarningCapacity,
            eBalloonApplicationUpdateAvailable
        }

        public delegate void SettingsChangedAtLogIn();
        public event SettingsChangedAtLogIn OnSettingsChangedAtLogIn;

        public TabControl mainTabControl = new TabControl();
        public TabPage proxySettingsTabPage = new TabPage();
        private readonly TabPage _generalTabPage = new TabPage();
        private readonly TabPage _backupTabPage = new TabPage();
        private readonly TabPage _mobileTabPage = new TabPage();
        private readonly TabPage _musicTabPage = new TabPage();
        private readonly Music _music = new Music();
        private readonly RegistryProvider _registry = new RegistryProvider();

        private readonly CheckBox _startSync = new CheckBox();
        private readonly CheckBox _enablePopups = new CheckBox();
        private readonly Label _capacity = new Label();
        private readonly ListBox _backupFolders = new ListBox();
        private readonly Label _modemStatus = new Label();
        private readonly CheckBox _pauseAll = new CheckBox();
        private readonly CheckBox _pauseWhileRoaming = new CheckBox();
        private readonly RadioButton _noProxy = new RadioButton();
        private readonly RadioButton _autoProxy = new RadioButton();
        private readonly RadioButton _manualProxy = new RadioButton();
        private readonly TextBox _proxyHost = new TextBox();
        private readonly TextBox _proxyPort = new TextBox();
        private readonly TextBox _proxyUser = new TextBox();
        private readonly TextBox _proxyPassword = new TextBox { UseSystemPasswordChar = true };

        private readonly ToolStripMenuItem _pauseMenuItem = new ToolStripMenuItem();
        private RecentActivity _recentActivity;

        public SettingsForm()
        {
            Text = LocalisedStringTable.SettingsTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 300);
            ShowInTaskbar = false;

            mainTabControl.Dock = DockStyle.Fill;
            // A disabled tab (all but the proxy tab during the start-up proxy prompt) cannot be chosen.
            mainTabControl.Selecting += (s, e) => e.Cancel = e.TabPage != null && !e.TabPage.Enabled;
            AddTab(_generalTabPage, LocalisedStringTable.generalTabPage);
            AddTab(_backupTabPage, LocalisedStringTable.backupTabPage);
            AddTab(_mobileTabPage, LocalisedStringTable.mobileTabPage);
            AddTab(proxySettingsTabPage, LocalisedStringTable.proxySettingsTabPage);
            AddTab(_musicTabPage, "Music");
            _music.Dock = DockStyle.Fill;
            _musicTabPage.Controls.Add(_music);
            BuildGeneralTab();
            BuildBackupTab();
            BuildMobileTab();
            BuildProxyTab();
            Controls.Add(mainTabControl);
            VisibleChanged += (s, e) => { if (Visible) LoadSettings(); };
            mainTabControl.SelectedIndexChanged += (s, e) => _modemStatus.Text = ModemStatusText();

            SystemTray = new NotifyIcon();
            SystemTray.ContextMenuStrip = BuildTrayMenu();
            SystemTray.DoubleClick += (s, e) => ApplicationUtilities.ShowVDrive();
            StatusIcon = DBConstants.SQLDB_STATUS_NONE;
            SystemTray.Visible = true;
            // The icon leaves the tray when the process ends, also through Environment.Exit.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => SystemTray.Dispose();

            FormClosing += OnFormClosing;
            Result = DialogResult.Cancel;
            // The handle lets calls from the engine's and the modem poller's threads reach this thread.
            CreateHandle();
        }

        public NotifyIcon SystemTray { get; private set; }
        public bool WarnRestart { get; set; }
        public DialogResult Result { get; private set; }

        /// <summary>
        /// Shows the drive's status (a DBConstants SQLDB_STATUS_* value) as the tray icon and its
        /// tooltip.
        /// </summary>
        public long StatusIcon
        {
            set
            {
                if (OnOtherThread(() => StatusIcon = value))
                    return;
                switch (value)
                {
                    case DBConstants.SQLDB_STATUS_ERROR: SetTray(ProductSpecificResources.systray_error, LocalisedStringTable.SyncErrors); break;
                    case DBConstants.SQLDB_STATUS_PENDING: SetTray(ProductSpecificResources.systray_pending, LocalisedStringTable.SyncPending); break;
                    case DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY:
                    case DBConstants.SQLDB_STATUS_PROGRESS: SetTray(ProductSpecificResources.systray_progress, LocalisedStringTable.SyncProgress); break;
                    case DBConstants.SQLDB_STATUS_SYNCED: SetTray(ProductSpecificResources.systray_synched, LocalisedStringTable.SyncComplete); break;
                    case DBConstants.SQLDB_STATUS_PAUSED: SetTray(ProductSpecificResources.systray_paused, LocalisedStringTable.SyncPaused); break;
                    default: SetTray(ProductSpecificResources.systray_none, null); break;
                }
            }
        }

        public void ShowSystemTrayBalloon(balloonType type)
        {
            ShowSystemTrayBalloon(type, "");
        }

        public void ShowSystemTrayBalloon(balloonType type, string extraText)
        {
            if (OnOtherThread(() => ShowSystemTrayBalloon(type, extraText)))
                return;
            if (!InfrastructureDirector.PersistenceManager.Registry.EnablePopupNotifications)
                return;
            string text;
            ToolTipIcon icon = ToolTipIcon.Info;
            switch (type)
            {
                case balloonType.eBalloonLoggedIn: text = LocalisedStringTable.msgLoggedIn; break;
                case balloonType.eBalloonOffline: text = LocalisedStringTable.OfflineNotification; icon = ToolTipIcon.Warning; break;
                case balloonType.ePausedOnMobileBroadband: text = LocalisedStringTable.SyncingBackupsPausedOnMobileBroadband; break;
                case balloonType.ePausedWhileRoaming: text = LocalisedStringTable.SyncingBackupsPausedWhileRoaming; break;
                case balloonType.eBalloonNewFiles: text = LocalisedStringTable.NewFilesAdded; break;
                case balloonType.eBalloonOutOfSpace: text = LocalisedStringTable.msgOutOfSpace; icon = ToolTipIcon.Warning; break;
                case balloonType.eBallonLocalStorageNowAvailable: text = LocalisedStringTable.StorageNowAvailable; break;
                case balloonType.eBallonLocalStorageLimitReached: text = LocalisedStringTable.StorageMaxed; icon = ToolTipIcon.Warning; break;
                case balloonType.eBallonBackupOfTooLargeFolderDisallowed: text = LocalisedStringTable.SelectedFolderIsTooLargeToBeBackedUp; icon = ToolTipIcon.Warning; break;
                case balloonType.eBalloonWarningCapacity: text = LocalisedStringTable.RunningOutOfSpace; icon = ToolTipIcon.Warning; break;
                default: text = LocalisedStringTable.InformUserUpdateMenuItem; break;
            }
            if (!string.IsNullOrEmpty(extraText))
                text += " " + extraText;
            SystemTray.BalloonTipTitle = Application.ProductName;
            SystemTray.BalloonTipText = text;
            SystemTray.BalloonTipIcon = icon;
            SystemTray.ShowBalloonTip(5000);
        }

        /// <summary>
        /// Shows the pause menu item as "pause" (syncing) or "resume" (paused).
        /// </summary>
        public void TogglePauseSyncingMenuItem(bool syncing)
        {
            if (OnOtherThread(() => TogglePauseSyncingMenuItem(syncing)))
                return;
            _pauseMenuItem.Text = syncing ? LocalisedStringTable.msgPauseSyncing : LocalisedStringTable.msgResumeSyncing;
        }

        public void ConnectMusic()
        {
            if (DomainDirector.ProviderManager.DB != null)
                _music.Activate(DomainDirector.ProviderManager.DB);
        }

        public void ShowMobileSettings()
        {
            ShowTab(_mobileTabPage);
        }

        public void ShowMusicSettings()
        {
            ShowTab(_musicTabPage);
        }

        /// <summary>
        /// True when called off the form's thread: the action is then posted to it.
        /// </summary>
        private bool OnOtherThread(Action action)
        {
            if (!InvokeRequired)
                return false;
            BeginInvoke(action);
            return true;
        }

        private void SetTray(Icon icon, string status)
        {
            SystemTray.Icon = icon;
            // While no session is active (signed out) the status is the logged-out text.
            SystemTray.Text = status == null ? Application.ProductName
                : Application.ProductName + ": " + (DomainDirector.NetworkAccessManager.DVSessionActive ? status : "Logged out");
        }

        private void ShowTab(TabPage page)
        {
            mainTabControl.SelectTab(page);
            Show();
            BringToFront();
        }

        private void AddTab(TabPage page, string text)
        {
            page.Text = text;
            mainTabControl.TabPages.Add(page);
        }

        private static GroupBox AddGroup(TabPage page, string text, int y, int height)
        {
            GroupBox group = new GroupBox { Text = text };
            group.SetBounds(10, y, 390, height);
            page.Controls.Add(group);
            return group;
        }

        private static void Place(Control parent, Control control, string text, int x, int y, int width)
        {
            control.Text = text;
            control.SetBounds(x, y, width, 22);
            parent.Controls.Add(control);
        }

        /// <summary>
        /// The page's apply and cancel buttons; cancel hides the window without saving.
        /// </summary>
        private void AddButtons(TabPage page, string apply, string cancel, EventHandler onApply)
        {
            if (apply != null)
            {
                Button applyButton = new Button();
                Place(page, applyButton, apply, 220, 205, 85);
                applyButton.Click += onApply;
            }
            Button cancelButton = new Button();
            Place(page, cancelButton, cancel, 310, 205, 85);
            cancelButton.Click += (s, e) => { Result = DialogResult.Cancel; Hide(); };
        }

        private void BuildGeneralTab()
        {
            Place(AddGroup(_generalTabPage, LocalisedStringTable.startupSettingsGroupBox, 5, 50), _startSync, LocalisedStringTable.startSyncCheckBox, 10, 20, 370);
            Place(AddGroup(_generalTabPage, LocalisedStringTable.NotificationSettingsGroup, 60, 50), _enablePopups, LocalisedStringTable.enablePopupNotificationsCheckBox, 10, 20, 370);
            GroupBox storage = AddGroup(_generalTabPage, LocalisedStringTable.StorageSettingsGroupBox, 115, 80);
            Place(storage, new Label(), LocalisedStringTable.capacityLbl, 10, 20, 100);
            Place(storage, _capacity, "", 110, 20, 270);
            Button upgrade = new Button();
            Place(storage, upgrade, LocalisedStringTable.upgradeBtn, 10, 48, 100);
            upgrade.Click += (s, e) => InteractionUtilities.InvokeStorageUpgradeWebPage(LocalisedStringTable.GetISOCode());
            AddButtons(_generalTabPage, LocalisedStringTable.generalApplyBtn, LocalisedStringTable.generalCancelBtn, (s, e) =>
            {
                // Start with the system: the per-user Run entry holds the command that starts the program.
                _registry.StartWithWindows = _startSync.Checked ? "\"" + Application.ExecutablePath + "\"" : "";
                _registry.EnablePopupNotifications = _enablePopups.Checked;
                Applied();
            });
        }

        private void BuildBackupTab()
        {
            Place(_backupTabPage, new Label(), LocalisedStringTable.backupLbl, 10, 10, 390);
            _backupFolders.SetBounds(10, 35, 390, 160);
            _backupTabPage.Controls.Add(_backupFolders);
            AddButtons(_backupTabPage, null, LocalisedStringTable.backupCancelBtn, null);
        }

        private void BuildMobileTab()
        {
            GroupBox modem = AddGroup(_mobileTabPage, LocalisedStringTable.modemStatusGroupBox, 5, 70);
            Place(modem, _modemStatus, "", 10, 18, 370);
            _modemStatus.Height = 44;
            Place(_mobileTabPage, _pauseAll, LocalisedStringTable.pauseAllCheckBox, 10, 85, 390);
            Place(_mobileTabPage, _pauseWhileRoaming, LocalisedStringTable.pauseAllWhileRoamingCheckBox, 10, 110, 390);
            AddButtons(_mobileTabPage, LocalisedStringTable.mobileApplyBtn, LocalisedStringTable.mobileCancelBtn, (s, e) =>
            {
                // The modem observer reads these on the modem's next report.
                _registry.PauseSyncOnUsingUSBModem = _pauseAll.Checked;
                _registry.PauseSyncWhenRoaming = _pauseWhileRoaming.Checked;
                Applied();
            });
        }

        private void BuildProxyTab()
        {
            Place(proxySettingsTabPage, _noProxy, LocalisedStringTable.noProxyRadioButton, 10, 10, 380);
            Place(proxySettingsTabPage, _autoProxy, LocalisedStringTable.automaticallyDetectRadioButton, 10, 35, 380);
            Place(proxySettingsTabPage, _manualProxy, LocalisedStringTable.manuallyEnterRadioButton, 10, 60, 380);
            GroupBox manual = AddGroup(proxySettingsTabPage, LocalisedStringTable.manualProxySettingsGroupBox, 82, 120);
            Place(manual, new Label(), LocalisedStringTable.hostLbl, 10, 20, 90);
            Place(manual, _proxyHost, "", 105, 18, 200);
            Place(manual, new Label(), LocalisedStringTable.portLbl, 10, 45, 90);
            Place(manual, _proxyPort, "", 105, 43, 60);
            Place(manual, new Label(), LocalisedStringTable.proxyUserNameLabel, 10, 70, 90);
            Place(manual, _proxyUser, "", 105, 68, 200);
            Place(manual, new Label(), LocalisedStringTable.passwordLbl, 10, 95, 90);
            Place(manual, _proxyPassword, "", 105, 93, 200);
            AddButtons(proxySettingsTabPage, LocalisedStringTable.proxyApplyBtn, LocalisedStringTable.proxyCancelBtn, OnProxyApply);
        }

        /// <summary>
        /// Fills every tab from the registry and the running program each time the window shows.
        /// </summary>
        private void LoadSettings()
        {
            _startSync.Checked = _registry.StartWithWindows.Length > 0;
            _enablePopups.Checked = _registry.EnablePopupNotifications;
            _capacity.Text = DomainDirector.MinifilterCommsManager.Usage == null ? LocalisedStringTable.UsageNotLoggedIn
                : string.Format(LocalisedStringTable.msgYouAreUsingXpercentageOfYourStorage, (int)DomainDirector.MappedDriveManager.StoragePercentage);
            _backupFolders.Items.Clear();
            foreach (WatcherEntity watcher in DomainDirector.WatchedFoldersCollection.GetWatchers() ?? new System.Collections.Generic.List<WatcherEntity>())
                _backupFolders.Items.Add(watcher.Path);
            _modemStatus.Text = ModemStatusText();
            _pauseAll.Checked = _registry.PauseSyncOnUsingUSBModem;
            _pauseWhileRoaming.Checked = _registry.PauseSyncWhenRoaming;
            _noProxy.Checked = _registry.ProxyType == ProxyConfigType.NoProxy;
            _autoProxy.Checked = _registry.ProxyType == ProxyConfigType.AutoDetectProxy;
            _manualProxy.Checked = _registry.ProxyType == ProxyConfigType.ManualUnAuthenticatedProxy;
            _proxyHost.Text = _registry.ProxyHost;
            _proxyPort.Text = _registry.ProxyPort.ToString();
            string user = "", password = "";
            InfrastructureDirector.PersistenceManager.GetProxyCredentials(ref user, ref password);
            _proxyUser.Text = user;
            _proxyPassword.Text = password;
        }

        private static string ModemStatusText()
        {
            USBModemManager modem = ApplicationDirector.USBModemManager;
            string status = LocalisedStringTable.msgNoUSBModemNotAttached;
            if (modem.DeviceConnected)
                status = LocalisedStringTable.msgYesNetwork;
            else if (modem.LastError.HasValue)
            {
                switch (modem.LastError.Value)
                {
                    case USBModemHandler.ErrorCode.Searching: status = LocalisedStringTable.msgNoSearchingDevice; break;
                    case USBModemHandler.ErrorCode.Detected: status = LocalisedStringTable.msgYes; break;
                    case USBModemHandler.ErrorCode.SearchingForNetwork: status = LocalisedStringTable.msgYesSearchingNetwork; break;
                    case USBModemHandler.ErrorCode.Connecting: status = LocalisedStringTable.msgYesConnecting; break;
                    case USBModemHandler.ErrorCode.Disconnecting:
                    case USBModemHandler.ErrorCode.NotConnected: status = LocalisedStringTable.msgYesNotConnectedToService; break;
                    case USBModemHandler.ErrorCode.NoSimCard: status = LocalisedStringTable.msgYesNoSimCard; break;
                    case USBModemHandler.ErrorCode.NoService: status = LocalisedStringTable.msgServiceNotRunning; break;
                }
            }
            return LocalisedStringTable.label5 + " " + status + Environment.NewLine + LocalisedStringTable.roamingStatus + " "
                + (modem.DeviceConnected && modem.Roaming ? LocalisedStringTable.msgYes : LocalisedStringTable.msgNo);
        }

        private void OnProxyApply(object sender, EventArgs e)
        {
            int port = 0;
            if (_manualProxy.Checked)
            {
                if (_proxyHost.Text.Trim().Length == 0)
                {
                    MessageBox.Show(LocalisedStringTable.EmptyHostWarning, Application.ProductName);
                    return;
                }
                if (!int.TryParse(_proxyPort.Text.Trim(), out port))
                {
                    MessageBox.Show(LocalisedStringTable.EmptyPortWarning, Application.ProductName);
                    return;
                }
            }
            _registry.ProxyType = _manualProxy.Checked ? ProxyConfigType.ManualUnAuthenticatedProxy
                : _autoProxy.Checked ? ProxyConfigType.AutoDetectProxy : ProxyConfigType.NoProxy;
            if (_manualProxy.Checked)
            {
                _registry.ProxyHost = _proxyHost.Text.Trim();
                _registry.ProxyPort = port;
                // A user name makes the next connection authenticate at the proxy (IOHelper.ConfigureProxy).
                InfrastructureDirector.PersistenceManager.StoreProxyCredentials(_proxyUser.Text.Trim(), _proxyPassword.Text);
            }
            if (WarnRestart)
                MessageBox.Show(LocalisedStringTable.ProxyChangeWarning, Application.ProductName);
            if (OnSettingsChangedAtLogIn != null)
                OnSettingsChangedAtLogIn();
            Applied();
        }

        private void Applied()
        {
            Result = DialogResult.OK;
            Hide();
        }

        private ContextMenuStrip BuildTrayMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(LocalisedStringTable.toolStripMenuOpenSyncDrive, null, (s, e) => ApplicationUtilities.ShowVDrive());
            menu.Items.Add("Recent activity", null, (s, e) => ShowRecentActivity());
            _pauseMenuItem.Click += (s, e) =>
            {
                // While the modem's pause holds sync and the user's does not, resuming is unticking
                // the modem's pause on the Mobile tab.
                if (DomainDirector.NetworkAccessManager.UsingModem && !DomainDirector.NetworkAccessManager.IsCommsEnabled
                    && DomainDirector.NetworkAccessManager.IsNotPaused)
                {
                    InteractionUtilities.InvokeMobileSettings();
                    return;
                }
                DomainDirector.NetworkAccessManager.TogglePause();
                TogglePauseSyncingMenuItem(DomainDirector.NetworkAccessManager.IsNotPaused);
            };
            TogglePauseSyncingMenuItem(true);
            menu.Items.Add(_pauseMenuItem);
            menu.Items.Add(LocalisedStringTable.toolStripMenuSettings, null, (s, e) => ShowTab(_generalTabPage));
            menu.Items.Add(LocalisedStringTable.toolStripMenuSyncDriveCloudWebsite, null,
                (s, e) => InteractionUtilities.OpenBrowser(InfrastructureDirector.PersistenceManager.Configuration.GetServiceWebPage()));
            menu.Items.Add(LocalisedStringTable.toolStripMenuHelp, null,
                (s, e) => InteractionUtilities.OpenBrowser(InfrastructureDirector.PersistenceManager.Configuration.GetHelpURL()));
            menu.Items.Add(LocalisedStringTable.toolStripMenuUpgrade, null,
                (s, e) => InteractionUtilities.InvokeStorageUpgradeWebPage(LocalisedStringTable.GetISOCode()));
            ToolStripItem update = menu.Items.Add(LocalisedStringTable.updateAvailableToolStripMenuItem, null, (s, e) => ApplicationDirector.AppUpdateManager.StartManualUpdate());
            menu.Items.Add(LocalisedStringTable.toolStripMenuAbout, null, (s, e) => MessageBox.Show(ApplicationUtilities.AssemblyProduct + " "
                + LocalisedStringTable.label1 + " " + Application.ProductVersion + "\n\n" + LocalisedStringTable.labelCopyright + "\n" + LocalisedStringTable.Trademark,
                LocalisedStringTable.msgAbout));
            // Signs out; once signed out, the same item signs in again.
            ToolStripMenuItem logout = new ToolStripMenuItem(LocalisedStringTable.toolStripMenuLogout);
            logout.Click += (s, e) =>
            {
                if (ApplicationDirector.AuthManager.SessionActive)
                    ApplicationDirector.AuthManager.SessionDelete();
                else
                    InteractionUtilities.InvokeLoginDialog();
            };
            menu.Opening += (s, e) =>
            {
                logout.Text = ApplicationDirector.AuthManager.SessionActive
                    ? LocalisedStringTable.toolStripMenuLogout : LocalisedStringTable.LoginButton;
                // Offered only while the cloud config advertises a version newer than the running
                // one, as the start-up check rules (a malformed version is not offered).
                var config = InfrastructureDirector.PersistenceManager.Configuration;
                update.Visible = config != null && config.UpdateAvailable() && Version.TryParse(config.GetUpdateVersion(), out _)
                    && Utilities.isNewVersion(Assembly.GetEntryAssembly().GetName().Version.ToString(), config.GetUpdateVersion());
            };
            menu.Items.Add(logout);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(LocalisedStringTable.toolStripMenuExit, null, (s, e) => Program.Exit());
            return menu;
        }

        /// <summary>
        /// The last files synced and the live changes; it lists the signed-in user's database, so
        /// it opens only after sign-in. Closing it only hides it.
        /// </summary>
        private void ShowRecentActivity()
        {
            if (DomainDirector.ProviderManager.DB == null)
                return;
            if (_recentActivity == null)
            {
                _recentActivity = new RecentActivity();
                _recentActivity.Text = string.Format(_recentActivity.Text, Application.ProductName);
            }
            _recentActivity.Show();
            _recentActivity.BringToFront();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the window only hides it; the tray icon stays until the program exits.
            if (e.CloseReason == CloseReason.UserClosing && !Modal)
            {
                e.Cancel = true;
                Hide();
            }
            else if (e.CloseReason != CloseReason.UserClosing)
            {
                SystemTray.Visible = false;
            }
        }
    }
}

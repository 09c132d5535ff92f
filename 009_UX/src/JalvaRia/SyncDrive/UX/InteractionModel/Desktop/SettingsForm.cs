using System;
using System.Drawing;
using System.Windows.Forms;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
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

        private readonly RadioButton _noProxy = new RadioButton();
        private readonly RadioButton _autoProxy = new RadioButton();
        private readonly RadioButton _manualProxy = new RadioButton();
        private readonly TextBox _proxyHost = new TextBox();
        private readonly TextBox _proxyPort = new TextBox();

        private readonly ToolStripMenuItem _pauseMenuItem = new ToolStripMenuItem();

        public SettingsForm()
        {
            Text = LocalisedStringTable.SettingsTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 300);
            ShowInTaskbar = false;

            mainTabControl.Dock = DockStyle.Fill;
            AddTab(_generalTabPage, LocalisedStringTable.generalTabPage);
            AddTab(_backupTabPage, LocalisedStringTable.backupTabPage);
            AddTab(_mobileTabPage, LocalisedStringTable.mobileTabPage);
            AddTab(proxySettingsTabPage, LocalisedStringTable.proxySettingsTabPage);
            AddTab(_musicTabPage, "Music");
            _music.Dock = DockStyle.Fill;
            _musicTabPage.Controls.Add(_music);
            BuildProxyTab();
            Controls.Add(mainTabControl);

            SystemTray = new NotifyIcon();
            SystemTray.Text = Application.ProductName;
            SystemTray.ContextMenuStrip = BuildTrayMenu();
            SystemTray.DoubleClick += (s, e) => ApplicationUtilities.ShowVDrive();
            StatusIcon = DBConstants.SQLDB_STATUS_NONE;
            SystemTray.Visible = true;
            // The icon leaves the tray when the process ends, also through Environment.Exit.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => SystemTray.Dispose();

            FormClosing += OnFormClosing;
            Result = DialogResult.Cancel;
        }

        public NotifyIcon SystemTray { get; private set; }
        public bool WarnRestart { get; set; }
        public DialogResult Result { get; private set; }

        /// <summary>
        /// Shows the drive's status (a DBConstants SQLDB_STATUS_* value) as the tray icon.
        /// </summary>
        public long StatusIcon
        {
            set
            {
                switch (value)
                {
                    case DBConstants.SQLDB_STATUS_ERROR: SystemTray.Icon = ProductSpecificResources.systray_error; break;
                    case DBConstants.SQLDB_STATUS_PENDING: SystemTray.Icon = ProductSpecificResources.systray_pending; break;
                    case DBConstants.SQLDB_STATUS_PROGRESS: SystemTray.Icon = ProductSpecificResources.systray_progress; break;
                    case DBConstants.SQLDB_STATUS_SYNCED: SystemTray.Icon = ProductSpecificResources.systray_synched; break;
                    case DBConstants.SQLDB_STATUS_PAUSED: SystemTray.Icon = ProductSpecificResources.systray_paused; break;
                    default: SystemTray.Icon = ProductSpecificResources.systray_none; break;
                }
            }
        }

        public void ShowSystemTrayBalloon(balloonType t)
        {
            ShowSystemTrayBalloon(t, "");
        }

        public void ShowSystemTrayBalloon(balloonType t, string extraText)
        {
            if (!InfrastructureDirector.PersistenceManager.Registry.EnablePopupNotifications)
                return;
            string text;
            ToolTipIcon icon = ToolTipIcon.Info;
            switch (t)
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
            SystemTray.ShowBalloonTip(5000, Application.ProductName, text, icon);
        }

        /// <summary>
        /// Shows the pause menu item as "pause" (syncing) or "resume" (paused).
        /// </summary>
        public void TogglePauseSyncingMenuItem(bool b)
        {
            _pauseMenuItem.Text = b ? LocalisedStringTable.msgPauseSyncing : LocalisedStringTable.msgResumeSyncing;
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

        private void BuildProxyTab()
        {
            RegistryProvider registry = new RegistryProvider();
            _noProxy.Text = LocalisedStringTable.noProxyRadioButton;
            _noProxy.SetBounds(10, 10, 380, 22);
            _autoProxy.Text = LocalisedStringTable.automaticallyDetectRadioButton;
            _autoProxy.SetBounds(10, 35, 380, 22);
            _manualProxy.Text = LocalisedStringTable.manuallyEnterRadioButton;
            _manualProxy.SetBounds(10, 60, 380, 22);
            Label host = new Label { Text = LocalisedStringTable.hostLbl };
            host.SetBounds(30, 92, 80, 20);
            _proxyHost.SetBounds(115, 90, 200, 20);
            Label port = new Label { Text = LocalisedStringTable.portLbl };
            port.SetBounds(30, 122, 80, 20);
            _proxyPort.SetBounds(115, 120, 60, 20);
            Button apply = new Button { Text = LocalisedStringTable.proxyApplyBtn };
            apply.SetBounds(220, 200, 85, 25);
            apply.Click += OnProxyApply;
            Button cancel = new Button { Text = LocalisedStringTable.proxyCancelBtn };
            cancel.SetBounds(310, 200, 85, 25);
            cancel.Click += (s, e) => { Result = DialogResult.Cancel; Hide(); };

            _noProxy.Checked = registry.ProxyType == ProxyConfigType.NoProxy;
            _autoProxy.Checked = registry.ProxyType == ProxyConfigType.AutoDetectProxy;
            _manualProxy.Checked = registry.ProxyType == ProxyConfigType.ManualUnAuthenticatedProxy;
            _proxyHost.Text = registry.ProxyHost;
            _proxyPort.Text = registry.ProxyPort.ToString();
            proxySettingsTabPage.Controls.AddRange(new Control[] { _noProxy, _autoProxy, _manualProxy, host, _proxyHost, port, _proxyPort, apply, cancel });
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
            RegistryProvider registry = new RegistryProvider();
            registry.ProxyType = _manualProxy.Checked ? ProxyConfigType.ManualUnAuthenticatedProxy
                : _autoProxy.Checked ? ProxyConfigType.AutoDetectProxy : ProxyConfigType.NoProxy;
            if (_manualProxy.Checked)
            {
                registry.ProxyHost = _proxyHost.Text.Trim();
                registry.ProxyPort = port;
            }
            if (WarnRestart)
                MessageBox.Show(LocalisedStringTable.ProxyChangeWarning, Application.ProductName);
            if (OnSettingsChangedAtLogIn != null)
                OnSettingsChangedAtLogIn();
            Result = DialogResult.OK;
            Hide();
        }

        private ContextMenuStrip BuildTrayMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(LocalisedStringTable.toolStripMenuOpenSyncDrive, null, (s, e) => ApplicationUtilities.ShowVDrive());
            _pauseMenuItem.Click += (s, e) =>
            {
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
            menu.Items.Add(LocalisedStringTable.updateAvailableToolStripMenuItem, null, (s, e) => ApplicationDirector.AppUpdateManager.StartManualUpdate());
            // Signs out; once signed out, the same item signs in again.
            ToolStripMenuItem logout = new ToolStripMenuItem(LocalisedStringTable.toolStripMenuLogout);
            logout.Click += (s, e) =>
            {
                if (ApplicationDirector.AuthManager.SessionActive)
                    ApplicationDirector.AuthManager.SessionDelete();
                else
                    InteractionUtilities.InvokeLoginDialog();
            };
            menu.Opening += (s, e) => logout.Text = ApplicationDirector.AuthManager.SessionActive
                ? LocalisedStringTable.toolStripMenuLogout : LocalisedStringTable.LoginButton;
            menu.Items.Add(logout);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(LocalisedStringTable.toolStripMenuExit, null, (s, e) => Program.Exit());
            return menu;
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

using System;
using System.Linq;
using System.Net.NetworkInformation;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DomainModel.Backup;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Whether the program may talk to the servers: the machine's network, comms switched off
    /// (signed out, USB modem) and the user's pause. Changes of the network or of comms go out on
    /// the event stream as CommsChangedFeatureEvent.
    /// </summary>
    public class NetworkAccessManager : IFeatureManager, IBackupAllowed, IDisposable
    {
        private IObserver<IFeatureEvent> _observer;
        private bool _commsEnabled = true;
        private bool _paused;
        private bool _lastConnected;
        private bool? _published;

        public NetworkAccessManager(ILogging logging)
        {
        }

        public string Title
        {
            get { return "NetworkAccessManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            _observer = observer;
            _lastConnected = IsConnected;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        public void Dispose()
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }

        /// <summary>
        /// True when a network interface other than loopback or a tunnel is up.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
            }
        }

        public bool StartedOffline { get; set; }
        public bool IsInitialized { get; set; }
        public bool DVSessionActive { get; set; }

        /// <summary>
        /// Set by the USB modem manager while traffic goes through the modem.
        /// </summary>
        public bool UsingModem { get; set; }

        public bool IsCommsEnabled
        {
            get { return _commsEnabled; }
        }

        public bool IsNotPaused
        {
            get { return !_paused; }
        }

        public bool AllowNetworkAccess
        {
            get { return _commsEnabled && IsConnected; }
        }

        /// <summary>
        /// Backups are sent while comms are on and syncing is not paused.
        /// </summary>
        public bool Allowed
        {
            get { return _commsEnabled && !_paused; }
        }

        public void EnableComms()
        {
            SetCommsEnabled(true);
        }

        public void DisableComms()
        {
            SetCommsEnabled(false);
        }

        public void ToggleCommsEnabled()
        {
            SetCommsEnabled(!_commsEnabled);
        }

        public void TogglePause()
        {
            _paused = !_paused;
            Log.LogInformation(_paused ? "Syncing paused" : "Syncing resumed");
            RefreshRootStatus();
            if (!_paused)
                DomainDirector.SyncDriveEngine.StartProcessing();
        }

        private void SetCommsEnabled(bool enabled)
        {
            _commsEnabled = enabled;
            Log.LogInformation("Comms " + (enabled ? "enabled" : "disabled"));
            RefreshRootStatus();
            if (enabled)
                DomainDirector.SyncDriveEngine.StartProcessing();
            Publish(enabled && IsConnected);
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            bool connected = IsConnected;
            if (connected != _lastConnected)
            {
                Log.LogInformation("Network " + (connected ? "available" : "lost"));
                Publish(connected && _commsEnabled);
            }
        }

        private void Publish(bool connected)
        {
            _lastConnected = IsConnected;
            // Nothing is published before activation has connected the vault (IsInitialized); the
            // sign-in at start turns comms on before that. Then only a change is published, so
            // enabling comms while coming back online does not start the online activation a
            // second time.
            if (!IsInitialized || _published == connected)
                return;
            _published = connected;
            if (_observer != null)
                _observer.OnNext(new CommsChangedFeatureEvent(this, connected));
        }

        private void RefreshRootStatus()
        {
            if (DomainDirector.ProviderManager.DB != null)
                DomainDirector.MappedDriveManager._db_OnRootStatus(DomainDirector.ProviderManager.DB.GetPrevailingFileStatus());
        }

        public class CommsChangedFeatureEvent : FeatureEventBase
        {
            public CommsChangedFeatureEvent(IFeatureManager manager, bool connected)
                : base(manager)
            {
                Connected = connected;
                Summary = "Comms changed";
                Detail = connected ? "connected" : "disconnected";
            }

            public bool Connected { get; private set; }
        }
    }
}

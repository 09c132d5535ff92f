using System;
using System.IO;
using System.Linq;
using System.Reflection;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    /// <summary>
    /// Watches the USB mobile-broadband modem through the vendor assembly beside the program
    /// (USBModemHandler.USBModemDLL) and reports its state on the event stream. Without that
    /// assembly there is no modem.
    /// </summary>
    public class USBModemManager : IFeatureManager, IDisposable
    {
        private IObserver<IFeatureEvent> _observer;
        private USBModemHandler _handler;

        public string Title
        {
            get { return "USBModemManager"; }
        }

        public bool DeviceConnected
        {
            get { return _handler != null && _handler.DeviceConnected; }
        }

        public bool Roaming
        {
            get { return _handler != null && _handler.Roaming(); }
        }

        /// <summary>
        /// The last error the modem reported (e.g. NoDevice), null once it connects.
        /// </summary>
        public USBModemHandler.ErrorCode? LastError { get; private set; }

        /// <summary>
        /// False until the tray is up (ShowUSBModemNotificationIfNeeded): until then the pause
        /// balloons are not shown.
        /// </summary>
        public bool ShowNotification { get; private set; }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            _observer = observer;
        }

        public void Dispose()
        {
            if (_handler != null)
                _handler.Dispose();
        }

        /// <summary>
        /// Loads the vendor assembly, reads the modem's state once and starts polling it at the
        /// config's fallback periods. Later calls do nothing.
        /// </summary>
        public void Activate()
        {
            if (_handler != null || !USBModemHandler.IsUSBModemDLLPresent())
                return;
            try
            {
                Assembly vendor = Assembly.LoadFrom(Path.Combine(USBModemHandler.ApplicationPath(), USBModemHandler.USBModemDLL));
                Type type = vendor.GetTypes().First(t => t.IsSubclassOf(typeof(USBModemHandler)) && !t.IsAbstract);
                IConfiguration config = InfrastructureDirector.PersistenceManager.Configuration;
                USBModemHandler handler = (USBModemHandler)Activator.CreateInstance(type, config.GetModemPollPeriod(), config.GetFallbackSettings());
                handler.registerEventHandlers(OnUpdate, OnError);
                if (handler.Initialize())
                {
                    _handler = handler;
                    handler.CheckNow();
                    handler.StartPolling();
                }
            }
            catch (Exception e)
            {
                Log.LogError("The USB modem assembly could not be used", e);
            }
        }

        /// <summary>
        /// Called once the tray is up: from now on the pause balloons show, and one shows now if a
        /// modem connected at start has paused syncing.
        /// </summary>
        public void ShowUSBModemNotificationIfNeeded()
        {
            ShowNotification = true;
            RegistryProvider registry = InfrastructureDirector.PersistenceManager.Registry;
            if (DeviceConnected && (registry.PauseSyncOnUsingUSBModem || (Roaming && registry.PauseSyncWhenRoaming)))
                Publish(new USBModemFireSystraytNotificationEvent(this, !registry.PauseSyncOnUsingUSBModem));
        }

        private void OnUpdate(USBModemState state)
        {
            LastError = null;
            DomainDirector.NetworkAccessManager.UsingModem = state.Connected;
            Publish(new USBModemStateUpdateEvent(this, state));
        }

        private void OnError(USBModemHandler.ErrorCode code)
        {
            LastError = code;
            DomainDirector.NetworkAccessManager.UsingModem = false;
            Publish(new USBModemErrorEvent(this, code));
        }

        private void Publish(IFeatureEvent featureEvent)
        {
            if (_observer != null)
                _observer.OnNext(featureEvent);
        }

        public class USBModemStateUpdateEvent : FeatureEventBase
        {
            public USBModemStateUpdateEvent(IFeatureManager manager, USBModemState state)
                : base(manager)
            {
                State = state;
                Summary = "USB modem state";
                Detail = "connected " + state.Connected + ", roaming " + state.Roaming;
            }

            public USBModemState State { get; private set; }
        }

        public class USBModemErrorEvent : FeatureEventBase
        {
            public USBModemErrorEvent(IFeatureManager manager, USBModemHandler.ErrorCode code)
                : base(manager)
            {
                Code = code;
                Summary = "USB modem error";
                Detail = code.ToString();
            }

            public USBModemHandler.ErrorCode Code { get; private set; }
        }

        public class USBModemFireSystraytNotificationEvent : FeatureEventBase
        {
            public USBModemFireSystraytNotificationEvent(IFeatureManager manager, bool roaming)
                : base(manager)
            {
                Roaming = roaming;
                Summary = "USB modem notification";
                Detail = "roaming " + roaming;
            }

            public bool Roaming { get; private set; }
        }
    }
}

using System;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    /// <summary>
    /// Watches the USB mobile-broadband modem and reports its state on the event stream.
    /// </summary>
    public class USBModemManager : IFeatureManager, IDisposable
    {
        private IObserver<IFeatureEvent> _observer;

        public string Title
        {
            get { return "USBModemManager"; }
        }

        public bool DeviceConnected { get; private set; }
        public bool ShowNotification { get; private set; }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            _observer = observer;
        }

        public void Dispose()
        {
        }

        public void Activate()
        {
        }

        public void ShowUSBModemNotificationIfNeeded()
        {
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

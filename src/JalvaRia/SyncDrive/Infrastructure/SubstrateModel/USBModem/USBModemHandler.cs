using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Infrastructure.RESTModel.DV;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem
{
    public abstract class USBModemHandler : IDisposable
    {
        public enum ErrorCode
        {
            Searching,
            Detected,
            SearchingForNetwork,
            Connecting,
            Disconnecting,
            NotConnected,
            NoDevice,
            NoSimCard,
            NoService
        }
        /// <summary>
        /// Values are given explicitly, so reordering the members does not change their numbers.
        /// </summary>
        public enum ConnectionType
        {
            Unknown = 0,
            GPRS = 1,
            ThreeG = 2,
            HSDPA = 3,
            EDGE = 4,
            HSUPA = 5,
            HSPAPLUS = 6,
            HSPAPlusDual = 7,
            CSD = 8,
            WLAN = 9,
            HSCSD = 10,
            GSM = 11,
            NoService = 12,
        }

        public const String USBModemDLL = "Infrastructure.ExtensibilityModel.USBModem.dll";

        public delegate void Update(USBModemState state);

        public delegate void Error(ErrorCode errorcode);
        private Error _onError;
        
        public event Error OnError
        {
            // Lock-free add: the combined delegate is stored only if _onError has not changed
            // since it was read; otherwise it retries with the new value.
            add
            {
                Error current = _onError;
                Error dlg;
                do
                {
                    dlg = current;
                    Error newDlg = (Error)Delegate.Combine(dlg, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _onError, newDlg, dlg);
                }
                while (current != dlg);
            }
            // Lock-free remove with the same retry-until-unchanged loop.
            remove
            {
                Error current = _onError;
                Error dlg;
                do
                {
                    dlg = current;
                    Error newDlg = (Error)Delegate.Remove(dlg, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _onError, newDlg, dlg);
                }
                while (current != dlg);
            }
        }

        private Update _update;
        public event Update OnUpdate
        {
            // Same compare-and-swap add as OnError, applied to _update.
            add
            {
                Update current = _update;
                Update dlg;
                do
                {
                    dlg = current;
                    Update newDlg = (Update)Delegate.Combine(dlg, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _update, newDlg, dlg);
                }
                while (current != dlg);
            }
            remove
            {
                Update current = _update;
                Update dlg;
                do
                {
                    dlg = current;
                    Update newDlg = (Update)Delegate.Remove(dlg, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _update, newDlg, dlg);
                }
                while (current != dlg);
            }
        }

        public abstract Boolean Initialize();
        public abstract void Release();
        public abstract USBModemHandler.ConnectionType Bearer();
        public abstract String UserFriendlyUSBModemNameID();
        
        protected USBModemState _state;
        private USBModemStatePoller _pollData;
        private bool initialized;
        public bool Initialized { get => initialized; set => initialized = value; }

        public bool DeviceConnected { get { return _state.Connected;} }

        /// <summary>
        /// This constructor creates no poller, so StartPolling relies on the constructor that takes
        /// polling settings.
        /// </summary>
        protected USBModemHandler()
        {
            _state = new USBModemState();
            this.Initialized = false;
        }

        protected USBModemHandler( int pollingDefaultPeriod, String fallbackSettings )
        {
            _state = new USBModemState();
            _pollData = new USBModemStatePoller(pollingDefaultPeriod, fallbackSettings);
            // The poller is initialised before use; handlers are attached later through
            // StartPolling.
            _pollData.Initialise();
            this.Initialized = false;
        }

        public static String ApplicationPath()
        {

            // Takes the text before the last separator of the program assembly's path (the one
            // holding this class; a host such as a test runner may have no entry assembly), which
            // is its directory.
            String path = typeof(USBModemHandler).Assembly.Location;
            //chop off the name of the program assembly 
            int l_index = path.LastIndexOf(Path.DirectorySeparatorChar);
            return path.Substring(0, l_index);
        }

        /// <summary>
        /// Function to determine the presence of the USBModem dll
        /// </summary>
        /// <returns></returns>
        public static Boolean IsUSBModemDLLPresent()
        {
            String appPath = Path.Combine(ApplicationPath(), USBModemDLL);
            return File.Exists(appPath);
        }
   
        /// <summary>
        /// Null handlers are skipped, so either one may be passed alone.
        /// </summary>
        public void registerEventHandlers(Update updateHandler, Error errorHandler)
        {
            if (null != updateHandler)
            {
                OnUpdate += updateHandler;
            }
            if (null != errorHandler)
            {
                OnError += errorHandler;
            }
        }

        public void StartPolling()
        {
            _pollData.Execute(new FallbackHandler.OnTimerElapsed(CheckState));
        }

        public bool Roaming()
        {
            return _state.Roaming;
        }

        public String Network()
        {
            return _state.Network;
        }

        protected void fireOnUpdate()
        {
            //
            // Fire the update event if it is subscribed
            //
            // Read once, so a handler removed after the check cannot leave it null.
            Update update = _update;
            if (null != update)
            {
                // State is passed by reference, so subscribers see the same instance that later
                // checks update.
                update(_state);
            }
        }

        protected void fireOnError(ErrorCode errorcode)
        {
            //
            // Fire the error event if it is subscribed
            //
            Error onError = _onError;
            if (null != onError)
            {
                onError(errorcode);
            }
        }


        /// <summary>
        /// This method is for external clients - it allows them to manually check the USBModem state
        /// (CheckState itself is only for internal use - as it is run by the poller)
        /// </summary>
        public void CheckNow()
        {
            CheckState();
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or
        /// resetting unmanaged resources.
        /// </summary>
        public void Dispose() {
            // Dispose only calls Release; it does not touch the poller.
            Release();
        }

        /// <summary>
        /// Every subclass of USBModemHandler must provide its own CheckState
        /// implementation to check the current state of the device.
        /// </summary>
        protected abstract bool CheckState();
    }
}

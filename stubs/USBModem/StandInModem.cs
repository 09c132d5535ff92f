// Stand-in for the USB modem vendor assembly (Infrastructure.ExtensibilityModel.USBModem.dll): a
// modem whose state is the text of the file named by the environment variable
// SYNCDRIVE_MODEM: "connected", "roaming" (connected while roaming), anything else, or no such
// file, means no device. The file is read at every poll, so editing it switches the modem.
using System;
using System.IO;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem;

namespace USBModem
{
    /// <summary>
    /// Reports the modem state like a vendor handler: a state update at every poll while a modem
    /// is connected, and NoDevice once when it is gone.
    /// </summary>
    public class StandInModem : USBModemHandler
    {
        public const string SettingVariable = "SYNCDRIVE_MODEM";

        private bool _reportedNoDevice;

        public StandInModem(int pollingDefaultPeriod, string fallbackSettings)
            : base(pollingDefaultPeriod, fallbackSettings)
        {
        }

        public override bool Initialize()
        {
            Initialized = true;
            return true;
        }

        public override void Release()
        {
            Initialized = false;
        }

        public override ConnectionType Bearer()
        {
            return _state.Bearer;
        }

        public override string UserFriendlyUSBModemNameID()
        {
            return "Stand-in USB modem";
        }

        /// <summary>
        /// Returns true while initialised, so the poller keeps polling; a released modem reports
        /// nothing.
        /// </summary>
        protected override bool CheckState()
        {
            if (!Initialized)
                return false;
            string file = Environment.GetEnvironmentVariable(SettingVariable);
            string mode = file != null && File.Exists(file) ? File.ReadAllText(file).Trim().ToLowerInvariant() : "";
            _state.Connected = mode == "connected" || mode == "roaming";
            _state.Roaming = mode == "roaming";
            _state.Bearer = _state.Connected ? ConnectionType.HSDPA : ConnectionType.NoService;
            _state.Network = _state.Connected ? "Stand-in network" : "";
            if (_state.Connected)
            {
                _reportedNoDevice = false;
                fireOnUpdate();
            }
            else if (!_reportedNoDevice)
            {
                _reportedNoDevice = true;
                fireOnError(ErrorCode.NoDevice);
            }
            return Initialized;
        }
    }
}

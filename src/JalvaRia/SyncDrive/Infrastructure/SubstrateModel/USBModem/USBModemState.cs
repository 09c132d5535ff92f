/*
 * Holds the modem status that a handler passes to its update subscribers. A fresh instance reads
 * as not connected, no service, not roaming, and with an empty network name.
 */
namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem
{
    public class USBModemState
    {
        private bool connected;
        private USBModemHandler.ConnectionType bearer;
        private bool roaming;
        private string network;
        public bool Connected { get => connected; set => connected = value; }
        public USBModemHandler.ConnectionType Bearer { get => bearer; set => bearer = value; }
        public bool Roaming { get => roaming; set => roaming = value; }
        public string Network { get => network; set => network = value; }

        public USBModemState()
        {
            Connected = false;
            Bearer = USBModemHandler.ConnectionType.NoService;
            Roaming = false;
            Network = "";
        }
    }
}

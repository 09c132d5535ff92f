using System;
using System.Runtime.InteropServices;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Talks to the file-system minifilter that holds the drive to the user's quota: it sends the
    /// vault usage to the driver, tracks whether the vault is full and whether the drive's content
    /// (vault usage plus files not yet uploaded) has reached the quota.
    /// </summary>
    public class MinifilterCommsManager : IFeatureManager, IDisposable
    {
        private const string PortName = "\\SyncDrivePort";
        private const string FilterName = "SyncDriveFilter";
        private const uint CommandSetUsage = 1;

        public delegate void LocalStorageHandler(Usage usage, long usageReported);
        public event LocalStorageHandler OnLocalStorageLimitReached;
        public event LocalStorageHandler OnLocalStorageNowAvailable;

        private bool _localLimitReached;
        private string _productName;

        [StructLayout(LayoutKind.Sequential)]
        private struct UsageMessage
        {
            public uint Command;
            public long Allowed;
            public long Total;
        }

        [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
        private static extern int FilterConnectCommunicationPort(string portName, uint options, IntPtr context, ushort sizeOfContext, IntPtr securityAttributes, out IntPtr port);

        [DllImport("fltlib.dll")]
        private static extern int FilterSendMessage(IntPtr port, ref UsageMessage inBuffer, uint inBufferSize, IntPtr outBuffer, uint outBufferSize, out uint bytesReturned);

        [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
        private static extern int FilterDetach(string filterName, string volumeName, string instanceName);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public MinifilterCommsManager(ILogging logging)
        {
            Logging = logging;
        }

        public ILogging Logging { get; set; }
        public Usage Usage { get; set; }

        /// <summary>
        /// The vault holds as much as the user's quota allows.
        /// </summary>
        public bool IsVaultStorageLimitReached { get; set; }

        public string Title
        {
            get { return "MinifilterCommsManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Uploads wait while the vault is full; an empty file takes no space.
        /// </summary>
        public bool IsUsageLevelExceeded(long length)
        {
            return length > 0 && IsVaultStorageLimitReached;
        }

        /// <summary>
        /// Hands the user's quota and usage to the driver.
        /// </summary>
        public void SetUsage(string productName, Usage usage, out uint errorcode, out string errorstring)
        {
            _productName = productName;
            Usage = usage;
            errorcode = SendUsage(out errorstring);
            LocalUsageChanged();
        }

        /// <summary>
        /// Re-evaluates the limits after the vault usage or the files waiting on the drive changed,
        /// and raises the local storage events when the drive reaches or drops below the quota.
        /// </summary>
        public void LocalUsageChanged()
        {
            Usage usage = Usage;
            if (usage == null)
                return;

            IsVaultStorageLimitReached = usage.allowed > 0 && usage.total >= usage.allowed;

            long localUsage = usage.total + DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk;
            bool reached = usage.allowed > 0 && localUsage >= usage.allowed;
            if (reached != _localLimitReached)
            {
                _localLimitReached = reached;
                Log.LogInformation("Local storage " + (reached ? "limit reached: " : "available: ") + localUsage + " of " + usage.allowed + " bytes");
                LocalStorageHandler handler = reached ? OnLocalStorageLimitReached : OnLocalStorageNowAvailable;
                if (handler != null)
                    handler(usage, localUsage);
            }

            if (_productName != null)
            {
                string errorstring;
                SendUsage(out errorstring);
            }
        }

        /// <summary>
        /// Stops the driver watching the drive.
        /// </summary>
        public void Detach(char driveLetter)
        {
            int result = FilterDetach(FilterName, driveLetter + ":", null);
            if (result != 0)
                Log.LogError("Detaching from " + driveLetter + ": failed, 0x" + result.ToString("x8"));
        }

        private uint SendUsage(out string errorstring)
        {
            IntPtr port;
            int result = FilterConnectCommunicationPort(PortName, 0, IntPtr.Zero, 0, IntPtr.Zero, out port);
            if (result == 0)
            {
                UsageMessage message = new UsageMessage { Command = CommandSetUsage, Allowed = Usage.allowed, Total = Usage.total };
                uint returned;
                result = FilterSendMessage(port, ref message, (uint)Marshal.SizeOf(message), IntPtr.Zero, 0, out returned);
                CloseHandle(port);
            }
            errorstring = result == 0 ? "" : "Minifilter error 0x" + result.ToString("x8");
            if (result != 0)
                Log.LogError(errorstring);
            return (uint)result;
        }
    }
}

using System;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// The sync engine: sends the changes queued in the database up to the vault and polls the
    /// vault for changes to bring down.
    /// </summary>
    public class SyncDriveEngine : VaultBase, IFeatureManager, IDisposable
    {
        public delegate void FirstSyncComplete();
        public delegate void SimpleHandler();

        public event FirstSyncComplete OnFirstSyncComplete;
        public event SimpleHandler OnChangeProcessingStarted;
        public event SimpleHandler OnFileDownloaded;
        public event SimpleHandler OnConnectionLost;
        public event SimpleHandler OnConnectionRestored;

        private readonly AutoResetEvent _processingEvent = new AutoResetEvent(false);
        private int[] _idleTimeBackoff;
        private int _retryPeriodSeconds;
        private long _mediaUploadLimit;

        public SyncDriveEngine(ILogging logging)
            : base(null, null, null, logging)
        {
            _origin = DBConstants.ORIGIN_SYNC;
        }

        public string Title
        {
            get { return "SyncDriveEngine"; }
        }

        public IDBProvider DB
        {
            get { return _db; }
        }

        public IVaultProvider Vault
        {
            get { return _vault; }
            set { _vault = value; }
        }

        public UserAuth Auth
        {
            get { return _auth; }
            set { _auth = value; }
        }

        public IRegistryProvider Registry { get; private set; }
        public Repository SyncRespository { get; set; }
        public Repository BackupRespository { get; set; }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void Dispose()
        {
            StopProcessing();
            StopPollingTheVault();
        }

        public void Activate(int[] idleTimeBackoff, int processingRetryPeriodSeconds, IDBProvider db, IVaultProvider vault, IRegistryProvider registry, UserAuth auth, long mediaUploadLimit)
        {
            _logging = Log.Logging;
            _idleTimeBackoff = idleTimeBackoff;
            _retryPeriodSeconds = processingRetryPeriodSeconds;
            _db = db;
            _vault = vault;
            Registry = registry;
            _auth = auth;
            _mediaUploadLimit = mediaUploadLimit;
        }

        /// <summary>
        /// Wakes the processing of the queued changes.
        /// </summary>
        public void StartProcessing()
        {
            _processingEvent.Set();
        }

        public void StopProcessing()
        {
        }

        public void StopPollingTheVault()
        {
        }

        /// <summary>
        /// Adjusts the size of the files on the drive that are not yet in the vault.
        /// </summary>
        public void ModifyTotalSizeOfFilesOnDisk(string path, long delta)
        {
            DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk += delta;
        }

        public override void UpdateFileExplorer(string file)
        {
            DataModelUtilities.UpdateExplorerObject(file);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// The sync engine. Its processing thread carries the changes queued in the database to the
    /// vault (folders, renames, uploads, remote deletes) and back to the drive (downloads, local
    /// deletes), and follows up chunked uploads the vault assembles as jobs; its polling thread
    /// walks the vault for changes whenever the repository's lastModified advances.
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

        private const string JobDone = "DONE";
        private const string JobPending = "PENDING";

        /// <summary>
        /// StartProcessing sets this to run a pass at once, rather than at the end of the retry
        /// wait.
        /// </summary>
        private readonly AutoResetEvent _processingEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _pollEvent = new AutoResetEvent(false);
        /// <summary>
        /// Monitor locks are reentrant, so PollTheVault's nested Run(ProcessChanges) on the polling
        /// thread takes this lock again without deadlock.
        /// </summary>
        private readonly object _passLock = new object();
        private Thread _processingThread;
        private Thread _pollingThread;
        /// <summary>
        /// Written by Start and Stop on other threads and read by the thread loops.
        /// </summary>
        private volatile bool _processing;
        private volatile bool _polling;
        private bool _activated;
        private bool _connectionLost;
        private bool _firstSyncComplete;
        private DateTime _lastActivity = DateTime.Now;
        private int[] _idleTimeBackoff;
        private int _retryPeriodSeconds;
        private long _mediaUploadLimit;
        private SyncVaultEngine _folderEngine;

        /// <summary>
        /// Held while music is uploaded, so that the iTunes wizard and the processing pass never
        /// send the same track at once.
        /// </summary>
        public static readonly object MediaUploadLock = new object();

        public SyncDriveEngine(ILogging logging)
            : base(null, null, null, logging)
        {
            // Files and Folders filter rows by this origin, so only the sync drive's rows are
            // processed here.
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

        public Repository SyncRespository
        {
            get { return _workingRepository; }
            set { _workingRepository = value; }
        }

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
            // A null backoff becomes empty, which leaves PollInterval at the registry interval.
            _idleTimeBackoff = idleTimeBackoff ?? new int[0];
            // At least 1 second, so the processing wait never spins with a zero timeout.
            _retryPeriodSeconds = Math.Max(1, processingRetryPeriodSeconds);
            _db = db;
            _vault = vault;
            Registry = registry;
            _auth = auth;
            _mediaUploadLimit = mediaUploadLimit;
            _workingRepository = DomainDirector.WatchedFoldersCollection.SyncRepository;
            BackupRespository = DomainDirector.WatchedFoldersCollection.BackupRepository;
            _activated = true;
            StartProcessing();
        }

        /// <summary>
        /// Wakes the engine: the processing of the queued changes and the polling of the vault.
        /// </summary>
        public void StartProcessing()
        {
            // Before Activate there is nothing to sync with, so calls are ignored.
            if (!_activated)
                return;
            // The lock keeps two concurrent callers from each starting a thread of the same kind.
            lock (_processingEvent)
            {
                if (!_processing)
                {
                    _processing = true;
                    _processingThread = StartThread(ProcessingThreadProc, "SyncDriveEngine processing thread");
                }
                if (!_polling)
                {
                    _polling = true;
                    _pollingThread = StartThread(PollingThreadProc, "SyncDriveEngine polling thread");
                }
            }
            _lastActivity = DateTime.Now;
            _processingEvent.Set();
        }

        public void StopProcessing()
        {
            // The loop checks the flag after its wait, so this Set ends it without waiting out the
            // retry period.
            _processing = false;
            _processingEvent.Set();
        }

        public void StopPollingTheVault()
        {
            _polling = false;
            _pollEvent.Set();
        }

        /// <summary>
        /// Adjusts the size of the files on the drive that are not yet in the vault, and with it
        /// the local storage the quota leaves.
        /// </summary>
        public void ModifyTotalSizeOfFilesOnDisk(string path, long delta)
        {
            DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk += delta;
            DomainDirector.MinifilterCommsManager.LocalUsageChanged();
        }

        public override void UpdateFileExplorer(string file)
        {
            DataModelUtilities.UpdateExplorerObject(file);
        }

        private static Thread StartThread(ThreadStart start, string name)
        {
            Thread thread = new Thread(start);
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        private bool CanSync
        {
            get
            {
                return _vault != null && _auth != null && _workingRepository != null
                    && DomainDirector.NetworkAccessManager.IsInitialized
                    && DomainDirector.NetworkAccessManager.IsCommsEnabled
                    && DomainDirector.NetworkAccessManager.IsNotPaused;
            }
        }

        #region Processing

        private void ProcessingThreadProc()
        {
            while (_processing)
            {
                // The timeout retries every pending row once each retry period, even when nothing
                // signals.
                _processingEvent.WaitOne(TimeSpan.FromSeconds(_retryPeriodSeconds));
                if (!_processing || !CanSync)
                    continue;
                Run(ProcessChanges);
            }
        }

        /// <summary>
        /// One pass over the queued changes; each row is tried once per pass.
        /// </summary>
        internal void ProcessChanges()
        {
            if (OnChangeProcessingStarted != null)
                OnChangeProcessingStarted();
            BroadcastUsage(false);

            // Vault and Auth can be replaced through the public properties, so the folder engine
            // is rebuilt when either differs from the one it holds.
            if (_folderEngine == null || _folderEngine.Vault != _vault || _folderEngine.Auth != _auth)
                _folderEngine = new SyncVaultEngine(_vault, _workingRepository.name, _auth, _db, _logging);

            // Folders go before the files in them, and renames before file uploads. Remote file
            // deletes come before folder deletes, and local file deletes before local folder
            // deletes. An exception from any row ends the pass and leaves the later rows pending
            // for the next one.
            foreach (FolderEntity folder in Folders(DBConstants.SQLDB_OPERATION_UPLOAD))
                _folderEngine.Upload(folder);
            foreach (FolderEntity folder in Folders(DBConstants.SQLDB_OPERATION_RENAME_REMOTE))
                _folderEngine.Rename(folder);
            foreach (FileEntity file in Files(DBConstants.SQLDB_OPERATION_RENAME_REMOTE))
                _folderEngine.Rename(file);
            foreach (FileEntity file in Files(DBConstants.SQLDB_OPERATION_UPLOAD))
            {
                FileInfo info = new FileInfo(Path.Combine(file.Parent.LocalPath, file.Local));
                // A file that is gone from the drive is not uploaded; only its row is dropped.
                if (info.Exists)
                {
                    Upload(file, ref info);
                    // Once in the vault the file no longer waits on the drive (its change in size
                    // when the monitor recorded one), as in the backup path.
                    long delta;
                    // Applies only when the upload reached the vault. The recorded size change in
                    // Additional1 is taken back when it parses, otherwise the whole length. For
                    // example, "1200" lowers the pending total by 1,200 bytes.
                    if (file.Status == DBConstants.SQLDB_STATUS_SYNCED || file.Status == DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY)
                        ModifyTotalSizeOfFilesOnDisk(file.Local, long.TryParse(file.Additional1, out delta) ? -delta : -file.Length);
                }
                else
                    _db.Remove(file);
            }
            foreach (FileEntity file in Files(DBConstants.SQLDB_OPERATION_DELETE_REMOTE))
                DeleteRemote(file);
            foreach (FolderEntity folder in Folders(DBConstants.SQLDB_OPERATION_DELETE_REMOTE))
                DeleteRemote(folder);
            foreach (FileEntity file in Files(DBConstants.SQLDB_OPERATION_DOWNLOAD))
                Download(file);
            foreach (FileEntity file in Files(DBConstants.SQLDB_OPERATION_DELETE_LOCAL))
                DeleteLocal(file);
            foreach (FolderEntity folder in Folders(DBConstants.SQLDB_OPERATION_DELETE_LOCAL))
                DeleteLocal(folder);
            ProcessPendingUploads();
            // The backup folders' pending renames and uploads, into the machine's repository.
            if (BackupRespository != null)
                new Backup.BackupVaultEngine(_vault, new MiniFilterUsageCallback(), BackupRespository.name, ref _auth, _db, _logging).Go();
            // Music (origin 10) goes to the machine's repository, about the media upload limit per pass.
            if (_mediaUploadLimit > 0)
                lock (MediaUploadLock)
                    new MediaVaultEngine(_db, _vault, _auth, BackupRespository, _mediaUploadLimit, _logging).Go();
        }

        private List<FileEntity> Files(long operation)
        {
            List<FileEntity> files = new List<FileEntity>();
            _db.GetFilesForProcessing(ref files, DBConstants.SQLDB_STATUS_PENDING, operation, _origin);
            return files;
        }

        private List<FolderEntity> Folders(long operation)
        {
            List<FolderEntity> folders = new List<FolderEntity>();
            _db.GetFoldersForProcessing(ref folders, DBConstants.SQLDB_STATUS_PENDING, operation, _origin);
            return folders;
        }

        private void DeleteRemote(FileEntity file)
        {
            try
            {
                // A file the vault refused has no remote name: only its row goes.
                if (!String.IsNullOrEmpty(file.Remote))
                    _vault.DeleteFile(_auth.lcid, _workingRepository.name, file.Parent.RemotePath, file.Remote, false);
            }
            catch (DVResourceNotFoundException)
            {
            }
            // Also reached when the vault no longer had the file. Any other failure propagates and
            // keeps the row.
            _logging.LogInformation(Title, "Deleted " + file.Parent.RemotePath + "/" + file.Remote + " from the vault");
            _db.Remove(file);
        }

        private void DeleteRemote(FolderEntity folder)
        {
            try
            {
                _vault.DeleteFolder(_auth.lcid, _workingRepository.name, folder.RemotePath, false);
            }
            catch (DVResourceNotFoundException)
            {
            }
            _logging.LogInformation(Title, "Deleted " + folder.RemotePath + " from the vault");
            _db.RemoveFolder(folder.RowId);
        }

        /// <summary>
        /// Writes the vault's content of the file into the drive; the row then records the file's
        /// write time, so that the drive monitor takes the write for no change.
        /// </summary>
        private void Download(FileEntity file)
        {
            string localPath = Path.Combine(file.Parent.LocalPath, file.Local);
            // Marked in progress while copying. A failure puts the row back to pending and
            // rethrows, which ends the pass.
            _db.UpdateStatus(file, DBConstants.SQLDB_STATUS_PROGRESS);
            try
            {
                Directory.CreateDirectory(file.Parent.LocalPath);
                // FileMode.Create truncates any existing local file before the copy.
                using (Stream content = _vault.DownloadFile(_auth.lcid, _workingRepository.name, file.Parent.RemotePath, file.Remote, null, true))
                using (FileStream local = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                {
                    content.CopyTo(local);
                }
                FileInfo info = new FileInfo(localPath);
                file.Length = info.Length;
                file.LastUpdate = info.LastWriteTimeUtc;
                file.Hash = Utilities.CalculateChecksum(localPath);
                file.Status = DBConstants.SQLDB_STATUS_SYNCED;
                file.Error = 0;
                _db.Update(file, "length", "lastupdate", "hash", "status", "error");
                UpdateFileExplorer(localPath);
                _logging.LogInformation(Title, "Downloaded " + file.Parent.RemotePath + "/" + file.Remote);
                if (OnFileDownloaded != null)
                    OnFileDownloaded();
            }
            catch (DVResourceNotFoundException)
            {
                // The file is gone from the vault, so the row goes and nothing is written.
                _db.Remove(file);
            }
            catch (Exception)
            {
                _db.UpdateStatus(file, DBConstants.SQLDB_STATUS_PENDING);
                throw;
            }
        }

        private void DeleteLocal(FileEntity file)
        {
            string localPath = Path.Combine(file.Parent.LocalPath, file.Local);
            // The row goes first, so that the drive monitor does not take the delete for the
            // user's and delete the file from the vault too.
            _db.Remove(file);
            if (File.Exists(localPath))
                File.Delete(localPath);
            _logging.LogInformation(Title, "Deleted " + localPath + " (deleted in the vault)");
        }

        private void DeleteLocal(FolderEntity folder)
        {
            // As for files, the row goes before the directory so the monitor does not mirror the
            // delete. The directory is deleted with all its contents.
            _db.RemoveFolder(folder.RowId);
            if (Directory.Exists(folder.LocalPath))
                Directory.Delete(folder.LocalPath, true);
            _logging.LogInformation(Title, "Deleted " + folder.LocalPath + " (deleted in the vault)");
        }

        /// <summary>
        /// Chunked uploads the vault assembles as jobs: a finished job marks the file synced, a
        /// failed one queues the file for upload again.
        /// </summary>
        private void ProcessPendingUploads()
        {
            foreach (PendingUploadEntity pending in _db.GetPendingUploads())
            {
                Job job = _vault.GetJob(_auth.lcid, pending.Rel);
                string status = job == null ? null : job.status;
                if (status == JobDone)
                {
                    _db.ApplyPendingUpload(pending.Parent);
                }
                else if (status != JobPending)
                {
                    // Any status other than DONE or PENDING, including no job at all, drops the
                    // job and queues the file for upload again. PENDING jobs wait for a later
                    // pass.
                    _db.RemoveJob(pending.Parent);
                    FileEntity file = _db.GetFile(pending.Parent);
                    if (file != null)
                        _db.UpdateStatus(file, DBConstants.SQLDB_STATUS_PENDING);
                }
            }
        }

        #endregion

        #region Polling

        /// <summary>
        /// Polls first, then waits. StopPollingTheVault's Set cuts the wait short.
        /// </summary>
        private void PollingThreadProc()
        {
            while (_polling)
            {
                if (CanSync)
                    Run(PollTheVault);
                _pollEvent.WaitOne(TimeSpan.FromSeconds(PollInterval()));
            }
        }

        /// <summary>
        /// Walks the vault when its lastModified passed the last one seen, then processes what the
        /// walk marked; the first complete pass is the first sync.
        /// </summary>
        internal void PollTheVault()
        {
            VaultWalker walker = new VaultWalker(_vault, _db, _workingRepository.name, _auth.lcid, DateTime.Now,
                DomainDirector.WatchedFoldersCollection.SyncFolder.Path);
            // Seeded from the registry, so the walk compares against the last lastModified stored.
            walker.LastModified = Registry.LastVaultModified;
            walker.Go();
            // Backups deleted online are queued again, as are the drive's changes found by the walk.
            bool backupDelta = BackupRespository != null && new BackupDelta(_db, _vault, _auth, _logging).Go();
            // The registry advances only when something changed. Resetting _lastActivity also
            // shortens the next poll interval.
            if (walker.LastModified != Registry.LastVaultModified || backupDelta)
            {
                Registry.LastVaultModified = walker.LastModified;
                _lastActivity = DateTime.Now;
                // This nested Run has its own catch, so a failed processing pass does not skip the
                // first-sync check.
                Run(ProcessChanges);
            }
            // The flag lives in memory, so the event fires once per engine instance, and only
            // after an uninterrupted walk that processed every file.
            if (!_firstSyncComplete && walker.AllFilesProcessed && !walker.Interrupted)
            {
                _firstSyncComplete = true;
                Log.LogInformation("First sync complete");
                if (OnFirstSyncComplete != null)
                    OnFirstSyncComplete();
            }
        }

        /// <summary>
        /// The registry's poll interval while there is activity; when idle, the config's backoff
        /// pairs (interval, idle seconds up to which it applies) lengthen it.
        /// </summary>
        private int PollInterval()
        {
            // A backoff pair applies once idle time exceeds its second value, and the largest
            // interval wins. Example: interval 30, backoff {60, 300, 600, 3600}, idle 1000 s: 1000
            // > 300 gives 60, 1000 > 3600 fails, so the result is 60. An odd trailing value is
            // ignored.
            int interval = Math.Max(1, Registry.VaultPollInterval);
            double idle = (DateTime.Now - _lastActivity).TotalSeconds;
            for (int i = 0; i + 1 < _idleTimeBackoff.Length; i += 2)
            {
                if (idle > _idleTimeBackoff[i + 1])
                    interval = Math.Max(interval, _idleTimeBackoff[i]);
            }
            return interval;
        }

        #endregion

        /// <summary>
        /// Runs a pass; a failure to reach the vault is reported once as a lost connection, the
        /// next pass that gets through as restored.
        /// </summary>
        private void Run(Action pass)
        {
            try
            {
                // The polling and processing threads take turns, so no file is sent twice.
                lock (_passLock)
                    pass();
                // A pass that completes clears a lost connection and reports it restored once.
                if (_connectionLost)
                {
                    _connectionLost = false;
                    if (OnConnectionRestored != null)
                        OnConnectionRestored();
                }
            }
            catch (Exception e)
            {
                _logging.LogError(Title, "Sync pass failed", e);
                // Other failures are logged but leave the connection state as it was.
                bool unreachable = e is CommunicationException || e is WebException || e is DVConnectionException
                    || e.InnerException is WebException;
                // Reported only on the change of state, so repeated failures raise
                // OnConnectionLost once.
                if (unreachable && !_connectionLost)
                {
                    _connectionLost = true;
                    if (OnConnectionLost != null)
                        OnConnectionLost();
                }
            }
        }

        /// <summary>
        /// The folder and rename work of the sync repository, done by the vault engine.
        /// </summary>
        private class SyncVaultEngine : VaultEngine
        {
            public SyncVaultEngine(IVaultProvider vault, string repository, UserAuth auth, IDBProvider db, ILogging logging)
                : base(vault, new MiniFilterUsageCallback(), repository, ref auth, db, logging)
            {
                LoggingComponent = "SyncEngine";
            }

            /// <summary>
            /// Exposed so ProcessChanges can tell whether this engine was built with the current
            /// vault and credentials.
            /// </summary>
            public new IVaultProvider Vault
            {
                get { return base.Vault; }
            }

            public new UserAuth Auth
            {
                get { return base.Auth; }
            }

            /// <summary>
            /// Empty on purpose here: ProcessChanges calls the single operations itself.
            /// </summary>
            public override void Go()
            {
            }

            protected override string GetRemotePath(string parent)
            {
                return parent;
            }

            public new void Upload(FolderEntity folder)
            {
                base.Upload(folder);
            }

            public new void Rename(FolderEntity folder)
            {
                base.Rename(folder);
            }

            public new void Rename(FileEntity file)
            {
                base.Rename(file);
            }
        }
    }
}

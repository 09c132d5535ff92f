/*
 * Keeps the folders the program watches: the sync folder, which is built on the appdata directory
 * but addressed through the mapped drive letter and kept at index 0, plus backup folders made from
 * watcher records. Watcher added and removed events change the list under one lock and queue
 * folders. A lowest-priority background thread waits on a manual-reset event, dequeues those
 * folders and runs each drive walker, then starts sync processing or clears the backups of a
 * removed folder. The sync folder is walked on a thread of its own. It also picks or creates the
 * sync and backup repositories and computes free capacity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;


namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class WatchedFoldersCollection : IFeatureManager
    {
        /// <summary>
        /// Set by AddRepositories: the repository matching the default repo name, and the one named
        /// after the machine; exposed as SyncRepository and BackupRepository.
        /// </summary>
        internal Repository _vDriveRepository;
        internal Repository _backupRepository;
        private bool _isExiting = false;
        /// <summary>
        /// Setting this copies the flag onto every folder currently in the list, under the list
        /// lock; folders added later do not get it from here.
        /// </summary>
        public bool IsExiting
        {
            get { return _isExiting; }
            set 
            {
                _isExiting = value;
                lock (_folderListLockObj)
                {
                    _folderList.ForEach(folder => folder.IsExiting = value);
                }
            }
        }

        public Repository SyncRepository
        {
            get { return (_vDriveRepository); }
        }

        public Repository BackupRepository
        {
            get { return (_backupRepository); }
        }


        /// <summary>
        /// Guarded by _folderListLockObj. After CreateSyncDriveWatchedFolder the sync folder sits
        /// at index SYNC_FOLDER (0) and backup folders follow; before that call, index 0 holds
        /// whichever backup folder came first, or nothing.
        /// </summary>
        private List<WatchedFolder> _folderList = new List<WatchedFolder>();
        private object _folderListLockObj = new object();
        /// <summary>
        /// Folders waiting for the reconciliation worker; locked on itself, separately from the
        /// folder list, because the worker thread dequeues from it.
        /// </summary>
        private Queue<WatchedFolder> _queueReconcilliation = new Queue<WatchedFolder>();
        private ILogging Logging;

        /// <summary>
        /// Compares only the first character of the path with the mapped drive letter, exactly and
        /// case-sensitively: with drive F, "F:\docs" gives true and "f:\docs" false; an empty path
        /// throws IndexOutOfRangeException.
        /// </summary>
        public bool IsInSyncFolder(string path)
        {
            return (DomainDirector.MappedDriveManager.DriveLetter == path[0]);
        }
        /// <summary>
        /// Reads index 0 without taking the list lock; on an empty list the indexer throws
        /// ArgumentOutOfRangeException rather than returning null.
        /// </summary>
        public WatchedFolder SyncFolder
        {
            get { return (_folderList[SYNC_FOLDER]); }
        }

        /// <summary>
        /// Counted in the same units as the vault usage total, since GetFreeCapacity adds the two
        /// together.
        /// </summary>
        private long _totalOfPendingFiles = 0;
        public long TotalOfPendingFilesOnDisk
        {
            get { return _totalOfPendingFiles; }
            set { _totalOfPendingFiles = value; }
        }

        private const Int32 SYNC_FOLDER = 0;

        private Thread _reconcilliationThreadVDrive;
        private Thread _reconcilliationThreadWatchedFolders;
        /// <summary>
        /// Starts unsignalled, so the worker blocks until ReconcileWatchedFolders calls Set; being
        /// manual-reset, it stays signalled until the worker finds the queue empty and resets it.
        /// </summary>
        private ManualResetEvent _startProcessingReconcilliationQueue = new ManualResetEvent(false);

        public WatchedFoldersCollection(ILogging logging)
        {
            Logging = logging;
        }

        #region IFeatureManager Members

        public string Title
        {
            get { return ("WatchedFoldersCollection"); }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void StatusQuery(TextWriter writer)
        {
        }

        #endregion

        /// <summary>
        /// Disposes each folder under the list lock but leaves them in the list; the reconciliation
        /// threads are not touched.
        /// </summary>
        public void Dispose()
        {
            lock (_folderListLockObj)
            {
                _folderList.ForEach(folder => folder.Dispose());
            }
        }

        /// <summary>
        /// A repository whose name equals defaultRepo becomes the sync repository and one named
        /// after the machine becomes the backup repository; if several match, the last wins, and if
        /// defaultRepo equals the machine name one repository fills both. Any field still null
        /// afterwards, including when repos is null, is created in the vault under the user's lcid;
        /// values from an earlier call are kept.
        /// </summary>
        public void AddRepositories(RepositoryCollection repos, string defaultRepo)
        {
            //retrieve a list of repositories from the produce and locate the vault repo
            if (repos != null && repos.repositories != null)
            {
                foreach (var repo in repos.repositories)
                {
                    if (repo.name == defaultRepo)
                    {
                        _vDriveRepository = repo;
                    }
                    
                    if (repo.name == Environment.MachineName)
                    {
                        _backupRepository = repo;
                    }
                }
            }
            if (_vDriveRepository == null)
            {
                _vDriveRepository = DomainDirector.ProviderManager.Vault.CreateRepository(DomainDirector.ProviderManager.UserAuth.lcid, defaultRepo);
            }
            if (_backupRepository == null)
            {
                _backupRepository = DomainDirector.ProviderManager.Vault.CreateRepository(DomainDirector.ProviderManager.UserAuth.lcid, Environment.MachineName);
            }
        }

        /// <summary>
        /// Stops every folder under the list lock, then aborts the sync walker thread and clears
        /// the field so ReconcileSyncDrive can start a new one; the watched-folders worker thread
        /// keeps running.
        /// </summary>
        public void StopWatchingFolders()
        {
            Log.LogDebug0("StopWatchingFolders");
            lock (_folderListLockObj)
            {
                _folderList.ForEach(folder => folder.Stop());
            }

            if (_reconcilliationThreadVDrive != null)
            {
                _reconcilliationThreadVDrive.Abort();
                _reconcilliationThreadVDrive = null;
            }
        }

        /// <summary>
        /// Each Sync-origin folder is first pointed at the root of the current drive letter, so a
        /// remap to another letter takes effect. With exceptSync false every folder starts; with
        /// true only Backup-origin folders start, though the sync folder's path is still updated.
        /// </summary>
        public void StartWatchingFolders(bool exceptSync)
        {
            Log.LogDebug0("StartWatchingFolders called");
            lock (_folderListLockObj)
            {
                _folderList.ForEach(delegate(WatchedFolder folder) 
                {
                    // if the DB origin is Sync then the physical folder yet
                    if (folder.DBOrigin == (long)Origin.Sync)
                    {
                        folder.Path = DataModelUtilities.NormalizeLocalPath(DomainDirector.MappedDriveManager.DriveLetter + ":" + Path.DirectorySeparatorChar);
                    }
                    //if except sync then use condition folder.DBOrigin == (long)Origin.Backup 
                    //else start the folder
                    if (!exceptSync || (exceptSync && folder.DBOrigin == (long)Origin.Backup))
                    {
                        folder.Start();
                    }
                });
            }
        }

        /// <summary>
        /// Queues nothing itself; it only creates or wakes the worker for folders already queued.
        /// </summary>
        public void ReconcileFolders()
        {
            ReconcileWatchedFolders();
        }

        public void ReconcileFolder(WatchedFolder folder)
        {
            // The queue is shared with the worker thread, so it is used under its own lock.
            lock (_queueReconcilliation)
            {
                _queueReconcilliation.Enqueue(folder);
            }
            ReconcileWatchedFolders();
        }
        /// <summary>
        /// Does nothing when the queue is empty. The first call with work creates the worker
        /// thread; the field is never cleared, so later calls only Set the event to wake that same
        /// thread.
        /// </summary>
        public void ReconcileWatchedFolders()
        {
            if (_queueReconcilliation.Count != 0)
            {
                if (_reconcilliationThreadWatchedFolders == null)
                {
                    ThreadStart starter = new ThreadStart(ReconcileWatchedFolder);
                    _reconcilliationThreadWatchedFolders = new Thread(starter);
                    _reconcilliationThreadWatchedFolders.Name = "WatchedFolderReconcilliation thread";
                    _reconcilliationThreadWatchedFolders.Priority = ThreadPriority.Lowest;
                    _reconcilliationThreadWatchedFolders.IsBackground = true;//
                    _reconcilliationThreadWatchedFolders.Start();
                    Log.LogDebug1("Watched Folder Reconcilliation started");
                    _startProcessingReconcilliationQueue.Set();
 
                }
                else
                {
                    Log.LogDebug1("Watched Folder Reconcilliation thread already running");
                    _startProcessingReconcilliationQueue.Set();
                }
            }
        }

        /// <summary>
        /// WaitOne has no timeout and returns true, so the loop runs for the life of the thread.
        /// While the event stays signalled it handles one queued folder per pass, walking it
        /// synchronously on this thread.
        /// </summary>
        public void ReconcileWatchedFolder()
        {
            while (_startProcessingReconcilliationQueue.WaitOne())
            {
                if (_queueReconcilliation.Count != 0)
                {
                    WatchedFolder folder;
                    lock (_queueReconcilliation)
                    {
                        folder = _queueReconcilliation.Dequeue();
                    }
                    if (folder != null)
                    {
                        folder.RunDriveWalker();
                        // A completed walk starts sync processing; otherwise only a folder flagged
                        // Removed with Backup origin, as queued by RemoveWatchedFolder, leads to
                        // cleanup.
                        if (folder.Completed)
                        {
                            DomainDirector.SyncDriveEngine.StartProcessing();
                        }
                        else
                        {
                            //dequeued a removed watched folder, clean up the backups it was hosting
                            if (folder.Removed && folder.DBOrigin == (long)Origin.Backup)
                            {
                                // The helper gets only the database; ExplicitRemove clears the
                                // backups hosted under the removed folder's path.
                                BackupHelper backupHelper = new BackupHelper(DomainDirector.ProviderManager.DB, null, null, null);
                                backupHelper.ExplicitRemove(folder.Path);
                                // Pushes the database's prevailing file status out as the root
                                // status; _db_OnRootStatus reports UpToDate instead when comms are
                                // disabled or paused.
                                DomainDirector.MappedDriveManager._db_OnRootStatus(DomainDirector.ProviderManager.DB.GetPrevailingFileStatus());
                            }
                        }
                    }
                } 
                else
                {
                    // Checked again under the lock, so a folder queued and signalled meanwhile is
                    // not left waiting for a later signal.
                    lock (_queueReconcilliation)
                    {
                        if (_queueReconcilliation.Count == 0)
                            _startProcessingReconcilliationQueue.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Starts SyncFolder.RunDriveWalker on a lowest-priority background thread. The field stays
        /// set after the walk ends, so later calls only log until StopWatchingFolders clears it.
        /// Needs CreateSyncDriveWatchedFolder first, since SyncFolder throws on an empty list.
        /// </summary>
        public void ReconcileSyncDrive()
        {
            if (SyncFolder != null)
            {
                if (_reconcilliationThreadVDrive == null)
                {
                    ThreadStart starter = new ThreadStart(SyncFolder.RunDriveWalker);
                    _reconcilliationThreadVDrive = new Thread(starter);
                    _reconcilliationThreadVDrive.Name = "SyncDriveReconcilliation thread";
                    _reconcilliationThreadVDrive.Priority = ThreadPriority.Lowest;
                    _reconcilliationThreadVDrive.IsBackground = true;//
                    _reconcilliationThreadVDrive.Start();
                    Log.LogDebug1("SyncDrive Reconcilliation started");
                }
                else
                {
                    Log.LogDebug1("SyncDrive Reconcilliation thread already running");
                }
            }
            return;
        }

        public long GetFreeCapacity()
        {
            // Example: allowed 100, total 70 and 40 pending give occupied 110 and free -10, which
            // is returned as 0. Usage must be non-null here, as it is dereferenced.
            long occupied = DomainDirector.MinifilterCommsManager.Usage.total + DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk;
            long free = DomainDirector.MinifilterCommsManager.Usage.allowed - occupied;
            // the usage returned from the Vault(rest/json) is cached locally(e.g. total who gets updated when it 's strictly bigger
            // than whta was got before in the last call) and with the tricks that happens when node has deletes (update rest locally up/down)
            // and when it does not get any usage in a certain headers request(it does not gat updated), total can get out of synch with reality
            // but the increase the total only since the last initialization is fixed locally five mib by default and this fix needs to be rectified 
            if (free < 0)
            {
                return 0;
            }
            return free;
        }


        /// <summary>
        /// Adds and starts a backup folder under the list lock; the folder is queued but not
        /// reconciled until ReconcileWatchedFolders runs, for instance through
        /// HandleWatcherListChangedEvent.
        /// </summary>
        public void HandleWatcherAddedEvent(WatcherEntity watcher)
        {
            lock (_folderListLockObj)
            {
                ConsumeWatcher( watcher, true);
            }
        }

        /// <summary>
        /// Removes the watcher's folder under the list lock; the folder is queued for backup
        /// cleanup by the worker.
        /// </summary>
        public void HandleWatcherRemovedEvent(WatcherEntity watcher)
        {
            lock (_folderListLockObj)
            {
                RemoveWatchedFolder(watcher);
            }
        }

        public void HandleWatcherListChangedEvent()
        {
            ReconcileWatchedFolders();
        }

        /// <summary>
        /// Adds a Backup-origin folder to the list and to the reconciliation queue; with start
        /// false it waits for StartWatchingFolders to be started.
        /// </summary>
        private void ConsumeWatcher(WatcherEntity watcher, bool start)
        {
            // A watcher that already has its folder (added by a todo before) is not added again.
            if (FindWatchedFolder(watcher.Path) != null)
                return;

            //Confirm that  watcher not marked for remove exists
            if (!Directory.Exists(watcher.Path))
            {
                // The watcher record for a directory that no longer exists is deleted from the
                // database and no folder is made.
                DomainDirector.ProviderManager.DB.RemoveWatcher(watcher.Path);
                return;
            }

            WatchedFolder folder = new WatchedFolder(watcher.Path, (uint)Origin.Backup, DomainDirector.ProviderManager.DB, DomainDirector.ProviderManager.RegistryHandler, DomainDirector.ProviderManager.Queue);
            // When the folder raises OnParentDeleted, f_OnParentDeleted stops it and removes both
            // it and its watcher record.
            folder.OnParentDeleted += new WatchedFolder.ParentDeletedHandler(f_OnParentDeleted);

            _folderList.Add(folder);

            lock (_queueReconcilliation)
            {
                _queueReconcilliation.Enqueue(folder);
            }

            if (start)
            {
                folder.Start();
            }
        }

        /// <summary>
        /// Implementation for WatchedFolder event
        /// </summary>
        /// <param name="path"></param>
        private void f_OnParentDeleted(string path)
        {
            // Matches the folder by ordinal path equality. Unlike RemoveWatchedFolder, the folder
            // is neither disposed nor queued, so no backup cleanup runs; only the list entry and
            // the watcher record go.
            Log.LogDebug0("WatchedFolder has been deleted :" + path);
            // Stop Watching the folder
            // Delete All Entries associated with that folder

            lock (_folderListLockObj)
            {
                // Find the WatchedFolder
                WatchedFolder deletedFolder = _folderList.Find(
                    delegate(WatchedFolder folder) {
                        return (folder.Path == path);
                    });

                if (deletedFolder != null)
                {
                    Log.LogDebug0("Stopping WatchedFolder and removing from DB :" + path);
                    deletedFolder.Stop();
                    _folderList.Remove(deletedFolder);
                    DomainDirector.ProviderManager.DB.RemoveWatcher(path);
                    Log.LogDebug0("WatchedFolderhas been stopped and removed DB :" + path);
                }
            }
        }

        /// <summary>
        /// Loads stored watchers without starting their folders; paths already in the list are
        /// skipped, and StartWatchingFolders starts the rest later.
        /// </summary>
        public void ConsumeWatchers(List<WatcherEntity> watchers)
        {
            foreach (WatcherEntity watcher in watchers)
            {
                ConsumeWatcher(watcher, false);
            }
        }

        /// <summary>
        /// Linear search returning the first folder whose path compares equal under
        /// string.CompareTo, which uses the current culture; null when none matches. It takes no
        /// lock itself; the event handlers call it under the list lock.
        /// </summary>
        internal WatchedFolder FindWatchedFolder(string path)
        {
            foreach (WatchedFolder wf in _folderList)
            {
                if (wf.Path.CompareTo(path) == 0) return wf;
            }

            return null;
        }

        /// <summary>
        /// Takes the folder out of the list, flags it Removed, stops and disposes it, then queues
        /// it; the worker picks it up when next signalled and, for a Backup-origin folder, removes
        /// its backups. A path with no folder is ignored.
        /// </summary>
        internal void RemoveWatchedFolder(WatcherEntity watcher)
        {
            WatchedFolder wf = FindWatchedFolder(watcher.Path);
            if (wf != null)
            {
                _folderList.Remove(wf);
                // Mark the entity as removed; reconciliation then deletes the backups it hosted.
                wf.Removed = true;
                wf.Stop();
                wf.Dispose();
                lock (_queueReconcilliation)
                {
                    _queueReconcilliation.Enqueue(wf);
                }
            }
        }

        /// <summary>
        /// Needs MappedDriveManager's DriveFolderUnderAppData and DriveLetter set first, as
        /// MapDrive does; each call inserts another folder at index 0.
        /// </summary>
        public void CreateSyncDriveWatchedFolder()
        {
            lock (_folderListLockObj)
            {
                // Backup folders may already be in the list, so the sync folder is put first.
                _folderList.Insert(SYNC_FOLDER, new WatchedFolder(DomainDirector.MappedDriveManager.DriveFolderUnderAppData, (uint)Origin.Sync, DomainDirector.ProviderManager.DB, DomainDirector.ProviderManager.RegistryHandler, DomainDirector.ProviderManager.Queue));
                // The folder is built on the appdata directory, but it is addressed through the
                // drive letter.
                _folderList[SYNC_FOLDER].Path = DataModelUtilities.NormalizeLocalPath(DomainDirector.MappedDriveManager.DriveLetter + ":" + Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Returns null when the provider has no database yet.
        /// </summary>
        public List<WatcherEntity> GetWatchers()
        {
            if (DomainDirector.ProviderManager.DB != null)
            {
                return DomainDirector.ProviderManager.DB.GetWatchers();
            }
            return null;
        }
    }
}

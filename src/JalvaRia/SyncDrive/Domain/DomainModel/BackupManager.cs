using System;
using System.IO;
using System.Linq;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel.Backup;
using Log = JalvaRia.Common.Log;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class BackupManager : IFeatureManager, IDisposable
    {
        public delegate void WatcherAdded(WatcherEntity entity);
        public delegate void WatcherRemoved(WatcherEntity entity);
        public delegate void WatcherListChanged();

        private Thread _backupThread;
        public bool IsBackupManagerFinished { get; private set; }
        /// <summary>
        /// AutoReset: one Set releases one WaitOne and the event then clears itself, so several
        /// Sets made before the thread wakes give a single pass.
        /// </summary>
        private EventWaitHandle _backupEvent;
        private BackupEngine _backupEngine;

        private IDBProvider _db;
        private IDBQueueProvider _queue;
        private ILogging Logging;

        public event WatcherAdded OnWatcherAdded;
        public event WatcherRemoved OnWatcherRemoved;
        public event WatcherListChanged OnWatcherListChanged;

        public IObservable<IFeatureEvent> Observable { get; set; }
        public IObserver<IFeatureEvent> Observer { get; set; }

        // Constructor - logging should be injected so tests don't have to supply a config file but can still use it.

        public BackupManager(ILogging logging)
        {
            Logging = logging;
            // Created non-signalled, so the thread blocks until the first Set.
            _backupEvent = new EventWaitHandle(false, EventResetMode.AutoReset, DomainConstants.BackupEvent);
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            // Cleared before the thread starts, so its do-while loop does not end after the first
            // wake-up.
            IsBackupManagerFinished = false;
            _backupThread = new Thread(BackupManagerThreadProc);
            _backupThread.Priority = ThreadPriority.Lowest;
            _backupThread.Name = "BackupManager thread";
            // A background thread, so it does not keep the process alive when the main threads
            // end.
            _backupThread.IsBackground = true;
            Observer = observer;
            Observable = observable;
            _backupThread.Start();
        }

        public void Dispose()
        {
            Log.LogDebug0("Entering BackupManager.Dispose();");
            // The flag must be set before the event; otherwise the woken thread could run another
            // pass and wait again.
            IsBackupManagerFinished = true;
            if (_backupEvent != null) _backupEvent.Set();
            if (_backupEngine != null) _backupEngine.Dispose();
            Log.LogDebug0("Leaving BackupManager.Dispose();");
        }

        public string Title
        {
            get { return "BackupManager"; }
        }

        public void StatusQuery(TextWriter writer)
        {
        }

        // The following method should be called after creation and before any other method is called.

        public void Activate(IDBProvider db, WatcherAdded watcherAdded, WatcherRemoved watcherRemoved, WatcherListChanged watchListChanged, IDBQueueProvider existingQueue)
        {
            if (db == null) throw new ArgumentNullException("db");
            if (existingQueue == null) throw new ArgumentNullException("existingQueue");
            _db = db;
            _queue = existingQueue;

            // Each call adds the handlers again, so a second Activate would raise every watcher
            // event twice.
            OnWatcherAdded += watcherAdded;
            OnWatcherRemoved += watcherRemoved;
            OnWatcherListChanged += watchListChanged;

            ConsumeTodoAction(null);

            // The backup pipe, through which folders are added, removed or queried.
            _backupEngine = new BackupEngine(DomainDirector.NetworkAccessManager, db, DomainDirector.MappedDriveManager.DriveLetter, Log.Logging, DomainConstants.BackupPipe, this);
            _backupEngine.Initialise();
        }

        /// <summary>
        /// Records a todo for the folder (TodoOperation) and wakes the backup thread to consume it.
        /// </summary>
        public void AddTodo(string path, long operation)
        {
            _db.AddTodo(DataModelUtilities.NormalizeLocalPath(path), operation);
            SetBackupEvent();
        }

        /// <summary>
        /// False, with BackupOfTooLargeFolderDisallowedFeatureEvent raised, when the folder's files
        /// are larger than the cloud's free space.
        /// </summary>
        internal bool FitsInCloud(string path)
        {
            // Sums every file under the folder, subfolders included. For example, files of 3 and 5
            // bytes give 8; with 6 bytes free the check fails. A missing folder counts as 0 bytes.
            long size = Directory.Exists(path) ? new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
            long free = DomainDirector.WatchedFoldersCollection.GetFreeCapacity();
            if (size <= free)
                return true;
            Log.LogInformation("Backup of " + path + " disallowed: " + size + " bytes, " + free + " bytes free in the cloud");
            // Observer is only set by Initialize, so FitsInCloud needs Initialize to have run.
            Observer.OnNext(new BackupOfTooLargeFolderDisallowedFeatureEvent(this, path, size, free));
            return false;
        }

        public void SetBackupEvent()
        {
            if (_backupEvent != null) _backupEvent.Set();
        }

        internal void ConsumeTodoAction(object args)
        {
            (new BackupHelper(_db, OnWatcherAdded, OnWatcherRemoved, OnWatcherListChanged)).ConsumeTodo();
            var todos = _db.GetTodo();
            Log.LogDebug0(@"ConsumeTodoAction: listToDo.Count = " + todos.Count);
        }

        private void BackupManagerThreadProc()
        {
            Log.LogDebug0(@"Entering BackupManagerThreadProc");
            try
            {
                do
                {
                    Log.LogDebug0(@"BackupManagerThreadProc: Waiting for next Backup Event");
                    _backupEvent.WaitOne();
                    Log.LogDebug0(@"BackupManagerThreadProc: Backup Event detected");
                    // The thread can wake before Activate has set _db; that wake-up is skipped.
                    if (_db != null && !IsBackupManagerFinished)
                    {
                        try
                        {
                            ConsumeTodoAction(null);
                        }
                        catch (Exception exception)
                        {
                            // A failed pass is logged; the thread waits for the next event.
                            Log.LogDebug0(@"BackupManagerThreadProc exception detected - " + exception);
                        }
                    }
                } while (!IsBackupManagerFinished);
            }
            catch (Exception exception)
            {
                // Reached only if waiting or logging itself throws; the thread then ends and no
                // further passes run.
                Log.LogDebug0(@"BackupManagerThreadProc exception detected - " + exception);
            }
            Log.LogDebug0(@"Leaving BackupManagerThreadProc");
        }
    }
}

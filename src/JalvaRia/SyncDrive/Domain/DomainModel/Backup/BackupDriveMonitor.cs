/*
 * Watches a directory tree with a FileSystemWatcher and forwards every change, create, delete and
 * rename event to a BackupFolderMonitorEventHandler built over the same database, queue, path and
 * logging. StartWatching builds the handler and the watcher once, and repeat calls do nothing
 * while the handler exists. StopWatching disposes the watcher and clears the handler, so a later
 * StartWatching builds fresh ones. The handler's upload-waiting and rename-waiting events both
 * lead to NotifyWorkPending.
 */
using System.IO;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DomainModel.Backup
{
    public class BackupDriveMonitor
    {
        private string Path;

        private IDBProvider Db;

        private IDBQueueProvider Queue;

        private ILogging Logging;

        public BackupDriveMonitor(string path, IDBProvider db, IDBQueueProvider queue, ILogging logging)
        {
            Path = path;
            Db = db;
            Queue = queue;
            Logging = logging;
        }

        #region FileSystemMonitor Events

        private BackupFolderMonitorEventHandler _eventHandler;

        private FileSystemWatcher _watcher;

        public void StartWatching()
        {
            if (_eventHandler == null)
            {
                _eventHandler = new BackupFolderMonitorEventHandler(Db, Queue, Path, Logging);
                _eventHandler.OnFileRenameWaiting += _eventHandler_OnFileRenameWaiting;
                _eventHandler.OnFileUploadWaiting += _eventHandler_OnFileUploadWaiting;

                _watcher = new FileSystemWatcher(Path);
                _watcher.Filter = "*.*";
                // A larger internal buffer lets the watcher hold more events during bursts before
                // it overflows and drops them.
                _watcher.InternalBufferSize = 2097152; //2MB
                // Attributes and LastWrite are included, so attribute changes and content writes
                // raise Changed as well as name changes.
                _watcher.NotifyFilter = NotifyFilters.FileName |
                                       NotifyFilters.DirectoryName |
                                       NotifyFilters.Attributes |
                                       NotifyFilters.LastWrite;
                _watcher.IncludeSubdirectories = true;
                _watcher.EnableRaisingEvents = true;

                _watcher.Changed += _watcher_Changed;
                _watcher.Created += _watcher_Created;
                _watcher.Deleted += _watcher_Deleted;
                _watcher.Renamed += _watcher_Renamed;
            }
        }

        #region Pending Work Strategy

        internal void NotifyWorkPending()
        {
        }

        #endregion

        
        #region Event Handling
        private void _eventHandler_OnFileUploadWaiting(FileInfo file)
        {
            NotifyWorkPending();
        }

        private void _eventHandler_OnFileRenameWaiting(FileInfo current, FileInfo renamed)
        {
            NotifyWorkPending();
        }

        /// <summary>
        /// These forwarders run on the watcher's event threads and read the _eventHandler field on
        /// each call.
        /// </summary>
        private void _watcher_Renamed(object sender, RenamedEventArgs e)
        {
            _eventHandler.Renamed(e);
        }

        private void _watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            _eventHandler.Deleted(e);
        }

        private void _watcher_Created(object sender, FileSystemEventArgs e)
        {
            _eventHandler.Created(e);
        }

        private void _watcher_Changed(object sender, FileSystemEventArgs e)
        {
            _eventHandler.Changed(e);
        }
        #endregion

        public void StopWatching()
        {
            if (_eventHandler != null)
            {
                // Disposing stops the watcher from raising further events. Nulling the handler
                // lets StartWatching start again.
                _watcher.Dispose();
                _eventHandler = null;
            }
        }

        # endregion
    }
}

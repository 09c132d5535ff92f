using System;
using System.Collections.Generic;
using System.IO;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using System.Security.Principal;
using System.Security.AccessControl;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class BackupHelper
    {
        IDBProvider _db;

        BackupManager.WatcherAdded _eventWatcherAdded = null;
        BackupManager.WatcherRemoved _eventWatcherRemoved = null;
        BackupManager.WatcherListChanged _eventWatchListChanged = null;

        public BackupHelper(IDBProvider db, BackupManager.WatcherAdded added, BackupManager.WatcherRemoved removed, BackupManager.WatcherListChanged changed)
        {
            _db = db;
            _eventWatcherAdded = added;
            _eventWatcherRemoved = removed;
            _eventWatchListChanged = changed;
            Log.LogDebug0("BackupHelper.BackupHelper");
        }

        /// <summary>
        /// Leaves all three callbacks null, so operations run against the database without raising
        /// any notifications.
        /// </summary>
        internal BackupHelper(IDBProvider db)
        {
            _db = db;
        }
        

        public void ConsumeTodo()
        {
            bool fireEvent = false;
            foreach (TodoEntity todo in _db.GetTodo())
            {
                fireEvent = true;
                ProcessTodo(todo);
            }
            if (fireEvent && _eventWatchListChanged != null)
            {
                _eventWatchListChanged();
            }
        }

        internal void ProcessTodo(TodoEntity todo)
        {
            // An operation matching neither case does nothing here, but its entry is still removed
            // below.
            switch (todo.Operation)
            { 
                case TodoOperation.ADD_DELETED_FLAG_ON_WATCHER:
                    Add(todo.Data);
                   break;
                case TodoOperation.REMOVE_DELETED_FLAG_ON_WATCHER:
                    Remove(todo.Data);
                   break;       
            }
            Log.LogDebug0("Backuphelper.ProcessTodo: Calling  _db.RemoveTodo(" + todo.Data + ")");
            // Removal is keyed by the data string, and it runs even when no case matched.
            _db.RemoveTodo(todo.Data);
        }

        internal void Add(string path)
        {
            if (!DomainDirector.BackupManager.FitsInCloud(path))
                return;
            List<WatcherEntity> watchers = _db.GetWatchers();
            WatcherEntity newWatcher = null;
            // Both branches do the same work, since PathInWatchers returns false for an empty list
            // anyway.
            if (watchers.Count == 0)
            {
                newWatcher = _db.AddWatcher(path);
                _db.AddFolderForBackup(path);
            }
            else
            {
                if (!PathInWatchers(path, watchers))            
                {
                    newWatcher = _db.AddWatcher(path);
                    _db.AddFolderForBackup(path);
                }
            }
            // newWatcher stays null when an existing watcher already covers the path, so no added
            // event is raised.
            if(newWatcher != null && _eventWatcherAdded != null)
            {
                _eventWatcherAdded(newWatcher);
            }
         }

        /// <summary>
        /// Returns true if any watcher's path equals the given path or one of its ancestors. For
        /// example, with watcher C:\Data and path C:\Data\Docs, the walk checks C:\Data\Docs, then
        /// C:\Data, and matches. Comparison is exact string equality, so differences in casing or
        /// in a trailing separator do not match.
        /// </summary>
        internal bool PathInWatchers(string path, List<WatcherEntity> watchers)
        {
            foreach (WatcherEntity we in watchers)
            {
                if (we.Path == path)
                {
                    return true;
                }
                //probably folder is subfolder of this
                DirectoryInfo di = new DirectoryInfo(path);
                while (di != null)
                {
                    if (we.Path == di.FullName)
                    {
                        return true;
                    }
                    di = di.Parent;
                }
            }
            return false;
        }


        /// <summary>
        /// Collects the SENT folders under the path, plus the folder at the path itself, and
        /// removes each by row id; watchers are not touched.
        /// </summary>
        internal void ExplicitRemove(string path)
        {
            List<FolderEntity> folders = new List<FolderEntity>();
            _db.GetFoldersFromParentPath(ref folders, path, EUserFileEntityType.SENT);
            FolderEntity fparent = _db.GetFolderByLocalPath(path, EUserFileEntityType.SENT);
            if (fparent != null)
            {
                folders.Add(fparent);
            }
            foreach (FolderEntity f in folders)
            {
                Log.LogDebug0("Removing folder: "+f.LocalPath);
                _db.RemoveFolder(f.RowId);
            }
        }

        internal void Remove(string path)
        {
            List<WatcherEntity> watchers = _db.GetWatchers();
            // Only an exact path match counts here; the early return keeps a matched watcher from
            // also reaching ReApplyChildren.
            foreach (WatcherEntity we in watchers)
            {
                if (we.Path == path)
                {
                    FolderEntity fe = _db.GetFolderByLocalPath(path, EUserFileEntityType.SENT);
                    if (fe != null)
                    {
                        _db.RemoveFolder(fe.RowId);
                        // The explorer object is updated only when a folder row existed for the
                        // path.
                        DataModelUtilities.UpdateExplorerObject(path);
                    }

                    _db.RemoveWatcher(path);
                    if (_eventWatcherRemoved != null)
                    {
                        _eventWatcherRemoved(we);
                    }
                    return;
                }
            }
            //folder is not a watcher, we must reapply children which are also children of folder's parent
            ReApplyChildren(path);
        }

        /// <summary>
        /// Used when the removed path lies under a watched parent. For example, with watcher
        /// C:\Data and removal of C:\Data\B, whose siblings are A and C, the watcher on C:\Data is
        /// dropped and watchers for C:\Data\A and C:\Data\C are added.
        /// </summary>
        internal void ReApplyChildren(string path)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);
                DirectoryInfo dparent = di.Parent;
                if (dparent != null)
                {
                    WatcherEntity parentWatcher = _db.GetWatcher(dparent.FullName);
                    _db.RemoveWatcher(dparent.FullName);
                    if (parentWatcher != null && _eventWatcherRemoved != null)
                        _eventWatcherRemoved(parentWatcher);
                    List<WatcherEntity> watchers = _db.GetWatchers();
                    // Reads the disk, so a missing parent directory throws. The catch below logs
                    // the error, and any watcher changes already made stay in place.
                    DirectoryInfo[] subDirectories = dparent.GetDirectories();
                    foreach (DirectoryInfo dcurr in subDirectories)
                    {
                        if (dcurr.FullName != path)
                        {
                            // Siblings that already have a watcher are skipped to avoid
                            // duplicates.
                            if (_db.GetWatcher(dcurr.FullName) == null) //not found, must add
                            {
                                WatcherEntity added = _db.AddWatcher(dcurr.FullName);
                                if (_eventWatcherAdded != null)
                                    _eventWatcherAdded(added);
                            }
                        }
                    }
                }                
            }
            catch (Exception err)
            {
                // Errors are logged and swallowed, so callers such as Remove continue normally.
                Log.LogError("Reapply children for path " + path, err);
            }
        }
    }
}

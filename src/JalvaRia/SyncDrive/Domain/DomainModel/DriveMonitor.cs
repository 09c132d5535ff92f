using System;
using System.Collections.Generic;
using System.IO;
using JalvaRia.SyncDrive.Domain.DataModel;

using JalvaRia.Common;

using NetFileAttributes = System.IO.FileAttributes;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
	/// <summary>
	/// Watches one sync or backup root with a FileSystemWatcher and turns file system events into
	/// queued database work; the queued handlers run later and take the event args as an object.
	/// </summary>
	public class DriveMonitor
	{
        public delegate void ParentDeletedHandler(string path);

        /// <summary>
        /// The parent sync folder is deleted,
        /// need to notify the watchedFolders collection
        /// </summary>
        public event ParentDeletedHandler OnParentDeleted;

        /// <summary>
        /// The watched folder supplies DBOrigin, which every database lookup here is keyed by.
        /// </summary>
        private WatchedFolder _folder;
        /// <summary>
        /// The directory handed to the FileSystemWatcher, which is the parent of Path unless Path
        /// is a drive root.
        /// </summary>
        private String _watchedPath;

        /// <summary>
        /// A wrapper on the queue to execute a method call on a queued item only if the given conditions are true. In a new thread.
        /// </summary>
        private JalvaRia.SyncDrive.Domain.DataModel.IDBQueueProvider _queue;

        private JalvaRia.SyncDrive.Domain.DataModel.IDBProvider _db;
        private FileSystemWatcher _watcher;
        public string Path { get; set; }

		#region Constructors

		/// <summary>
		/// <inheritdoc />
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="db"></param>
		public DriveMonitor(WatchedFolder folder, JalvaRia.SyncDrive.Domain.DataModel.IDBProvider db)
		{
            if (folder == null)
				throw new ArgumentNullException("engine");

			if (db == null)
				throw new ArgumentNullException("db");

            _folder = folder;
			_db = db;
		}

		#endregion

		#region Public Methods

        /// <summary>
		///		Start the drive monitoring.
		/// </summary>
		/// <param name="path">The path that needs to be watched.</param>
		/// <param name="existingQueue">The existing queue.</param>
        public void Start(String path, JalvaRia.SyncDrive.Domain.DataModel.IDBQueueProvider existingQueue)
        {
            if (existingQueue == null)
                throw new ArgumentNullException("existingQueue");

            if (path == null)
                throw new ArgumentNullException("path");

            // Path and the queue are stored before the existence check, so a later Stop or a
            // restart still sees them even when no watcher was created.
            Path = path;
            _queue = existingQueue;

            if (!Directory.Exists(path))
            {
                Log.LogDebug0("DriveMonitor.Start: Path does not exist - " + Path);
                // When the directory does not exist, no watcher is created and Stop only logs.
                return;
            }

            DirectoryInfo info = new DirectoryInfo(path);
            // The parent is watched instead of the path itself, so that deleting or renaming the
            // root folder is still reported; a drive root is watched itself.
            if (info.Root.FullName != path && !DataModelUtilities.IsDriveRoot(path))
            {
                // For example, Path "D:\Docs\Sync" is watched through "D:\Docs", and
                // IsChangeForThisFolder filters out sibling folders.
                _watchedPath = info.Parent.FullName;
            }
            else
            {
                _watchedPath = path;
            }

            Log.LogDebug0(info.Root.FullName);

            _watcher = new FileSystemWatcher(_watchedPath);
            _watcher.Filter = "*.*";
            // A 2 MB internal buffer lowers the chance of overflow during bulk copies; an overflow
            // still ends up in WatcherError, which rescans the folder.
            _watcher.InternalBufferSize = 2 * 1024 * 1024;
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;
            // LastWrite and Attributes are needed to receive Changed events; FileName and
            // DirectoryName cover create, delete and rename.
            _watcher.NotifyFilter |= NotifyFilters.Attributes | NotifyFilters.LastWrite;
            _watcher.IncludeSubdirectories = true;
            // Raising is enabled before the handlers are attached, so events arriving in that
            // short gap are lost.
            _watcher.EnableRaisingEvents = true;

            _watcher.Created += WatcherCreated;
            _watcher.Changed += WatcherChanged;
            _watcher.Renamed += WatcherRenamed;
            _watcher.Deleted += WatcherDeleted;
            _watcher.Error += WatcherError;

            Log.LogInformation("Started DriveMonitor watching " + Path);
        }

        public void Stop()
        {
            Log.LogInformation("Stopped DriveMonitor watching " + Path);
            if (_watcher != null)
            {
                // Disposing the watcher stops all events; the field is cleared so Stop can be
                // called again and a later Start builds a new watcher.
                _watcher.Dispose();
            }

            _watcher = null;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        ///		The method called when a file or directory has changed.
        ///		The given information gets written into the queue.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void WatcherChanged(object sender, FileSystemEventArgs e)
        {
            // Events for siblings under the watched parent are dropped here.
            if (this.IsChangeForThisFolder(e.FullPath))
            {
                Log.LogDebug0("DriveMonitor.WatcherChanged(" + e.FullPath + ") called");

                if (e.ChangeType == WatcherChangeTypes.Changed)
                {
                    FileEntity fileEntity = _db.GetFileLocal(e.FullPath, _folder.DBOrigin);

                    // Only files already known to the database are queued as changes; new files
                    // come through the Created event.
                    if (fileEntity != null)
                    {
                        _queue.AddToBuffer(e, new ExecuteMessage(MarkFileChanged));
                        // The buffer is emptied right away, so the queued item is handed to the
                        // queue at once instead of waiting for later events.
                        DomainDirector.ProviderManager.Queue.EmptyBuffer();
                        return;
                    }
                }
            }
        }

        private void WatcherError(object sender, ErrorEventArgs e)
        {
            string msg = "";
            // An exact type comparison is used, so subclasses of InternalBufferOverflowException
            // fall into the generic message.
            if (e.GetException().GetType() == typeof(InternalBufferOverflowException))
            {
                msg = "Error: File System Watcher internal buffer overflow at " + DateTime.Now;
            }
            else
            {
                msg = e.GetException().Message;
            }

            Log.LogInformation("DriveMonitor.WatcherError called: '" + msg + "'.");

            // Any watcher error can mean events were lost, so the whole folder is reconciled to
            // catch up.
            DomainDirector.WatchedFoldersCollection.ReconcileFolder(_folder);
            return;
        }

        /// <summary>
        ///		The method called when a file or directory has been created.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void WatcherCreated(object sender, FileSystemEventArgs e)
        {
            if (this.IsChangeForThisFolder(e.FullPath))
            {
                try
                {
                    // In a backup (Cloudcells) root, a new folder is not uploaded item by item; an
                    // unknown folder gets its own reconcile scan instead.
                    if (this.IsFolder(e.FullPath) && _folder.DBOrigin == DataModelUtilities.DBOriginCloudcells)
                    {
                        FolderEntity folder = _db.GetFolderByLocalPath(e.FullPath, DataModelUtilities.DBOriginCloudcells);
                        if (folder == null)
                        {
                            _queue.AddToBuffer(e.FullPath, new ExecuteMessage(AddFolderToBackupSet));
                            DomainDirector.ProviderManager.Queue.EmptyBuffer();
                        }
                    }
                    else
                    {
                        Log.LogDebug2("DriveMonitor.WatcherCreated called for file: " + e.FullPath);                        
                        // Files, and folders in non-backup roots, are queued for upload;
                        // MarkForUpload checks again when the item is processed, because it may be
                        // gone by then.
                        _queue.AddToBuffer(e, new ExecuteMessage(MarkForUpload));
                        DomainDirector.ProviderManager.Queue.EmptyBuffer();
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("Exception accessing file", ex);
                }
            }
        }

        private void WatcherDeleted(object sender, FileSystemEventArgs e)
        {
            if (this.IsChangeForThisFolder(e.FullPath))
            {
                // When the root itself is deleted, listeners are told and no delete is queued, so
                // its contents are not marked for remote deletion.
                if (e.FullPath == this.Path)
                {
                    Log.LogInformation("DriveMonitor.WatcherDeleted the parent path is deleted : " + e.FullPath);
                    if (OnParentDeleted != null)
                        OnParentDeleted(e.FullPath);
                    return;
                }
                else
                {
                    Log.LogInformation("DriveMonitor.WatcherDeleted called for file: " + e.FullPath);
                }

                _queue.AddToBuffer(e, new ExecuteMessage(MarkForDelete));
                DomainDirector.ProviderManager.Queue.EmptyBuffer();
            }
        }

        /// <summary>
        /// Prefers the size recorded in the database over the disk size and returns 0 for folders
        /// and missing files. The ref only lets callers pass their local args, nothing is
        /// reassigned.
        /// </summary>
        private long FileSize(ref FileSystemEventArgs eventArgs)
        {
            FileEntity fileEntity = _db.GetFileLocal(eventArgs.FullPath, _folder.DBOrigin);
            if (!fileEntity.IsNull())
            {
                return fileEntity.Length;
            }
            else
            {
                if (!Directory.Exists(eventArgs.FullPath))
                {
                    if (File.Exists(eventArgs.FullPath))
                    {
                        FileInfo fi = new FileInfo(eventArgs.FullPath);
                        if (fi != null)
                        {
                            return fi.Length;
                        }
                    }
                }
            }

            return 0;
        }

		/// <summary>
		///		The method called when a file or directory has been renamed.
		///		The given information gets written into the queue.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
        internal void WatcherRenamed(object sender, RenamedEventArgs e)
        {
            // The old path decides ownership, so a rename that moves an item out of the root is
            // still handled.
            if (this.IsChangeForThisFolder(e.OldFullPath))
            {
                Log.LogDebug0("DriveMonitor.WatcherRenamed(OldPath=" + e.OldFullPath + "; NewPath" + e.FullPath + ") called");

                // A move into another folder (one event under Mono) is the delete of the old path
                // and the creation of the new one, as Windows reports it.
                string oldFolder = System.IO.Path.GetDirectoryName(e.OldFullPath), newFolder = System.IO.Path.GetDirectoryName(e.FullPath);
                if (oldFolder != newFolder)
                {
                    WatcherDeleted(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, oldFolder, System.IO.Path.GetFileName(e.OldFullPath)));
                    WatcherCreated(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, newFolder, System.IO.Path.GetFileName(e.FullPath)));
                    return;
                }
                _queue.AddToBuffer(e, new ExecuteMessage(MarkForRename));

                // The allocated path is deleted, and added again
                if (Directory.Exists(e.FullPath))
                {
                    DomainDirector.WatchedFoldersCollection.StopWatchingFolders();
                    DomainDirector.ProviderManager.Queue.EmptyBuffer();
                    DomainDirector.WatchedFoldersCollection.StartWatchingFolders(false);
                }
                DomainDirector.ProviderManager.Queue.EmptyBuffer();
            }
        }

        private Boolean IsChangeForThisFolder(String fullPath)
        {
            // The root itself or a path under it: "C:\Sync2\a" does not match Path "C:\Sync".
            return ((fullPath + System.IO.Path.DirectorySeparatorChar).StartsWith(this.Path.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar));
        }

        /// <summary>
        ///		Marks the given file or directory to be uploaded.
        /// </summary>
        /// <param name="args"></param>
        private void MarkForUpload(object args)
        {
            // Stays Normal for .tmp files, which are never read from disk, so they always take the
            // file branch below.
            NetFileAttributes attr = NetFileAttributes.Normal;
            try
            {
                FileSystemEventArgs e = (FileSystemEventArgs)args;

                FileInfo fi = new FileInfo(e.FullPath);

                // A case-sensitive comparison, so ".TMP" is treated as an ordinary file.
                bool isTempFile = (0 == String.Compare(fi.Extension, ".tmp", false));


                bool isFile = false;
                bool isDirectory = false;

                if (!isTempFile)
                {
                    isFile = File.Exists(e.FullPath);
                    isDirectory = System.IO.Directory.Exists(e.FullPath);

                    try
                    {
                        // Hidden items are skipped; FileNotFoundException means the item vanished
                        // after it was queued.
                        attr = File.GetAttributes(e.FullPath);
                        if ((attr & NetFileAttributes.Hidden) == NetFileAttributes.Hidden)
                        {
                            return;
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        return;
                    }

                    if (!isFile && !isDirectory && !isTempFile)
                    {
                        return;
                    }

                    //extract the related setting from DB, if one file indicates to be filtered, it shouldn't be uploaded
                    if (isFile && PathResolver.ShouldFilter(new FileInfo(e.FullPath)))
                    {
                        return;
                    }

                    Log.LogDebug1("MarkForUpload - " + e.FullPath);
                }
                else
                {
                    Log.LogDebug1("MarkForUpload - " + e.FullPath + " is a temporary file.");
                }

                bool success = false;

                // The Directory bit comes from the attributes read above, not from isDirectory.
                if ((attr & NetFileAttributes.Directory) != NetFileAttributes.Directory)
                {
                    FileEntity fileEntity = _db.GetFileLocal(e.FullPath, _folder.DBOrigin);

                    if (fileEntity.IsNull())
                    {
                        if (isTempFile)
                        {
                            // adding and marking temp file for processing
                            if (_db.AddTempFileForProcessing(e.FullPath, _folder.DBOrigin) != null)
                            {
                                success = true;
                            }
                        }
                        else
                        {
                            if (_db.AddFileForUpload(e.FullPath, _folder.DBOrigin) != null)
                            {
                                if (_folder != null)
                                {
                                    // Adds the size of the new file to the on-disk total; an
                                    // entity now exists, so FileSize reads the recorded length.
                                    DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(e.FullPath, this.FileSize(ref e));
                                }
                                success = true;
                            }
                        }
                    }
                    else if (fileEntity.Operation == DBConstants.SQLDB_OPERATION_DELETE_REMOTE &&
                        fileEntity.Status == DataModelUtilities.DBStatusStandBy)
                    {
                        _db.Remove(fileEntity);
                        if (_db.AddFileForUpload(e.FullPath, _folder.DBOrigin) != null)
                        {
                            if (_folder != null)
                            {
                                DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(e.FullPath, this.FileSize(ref e));
                            }
                            success = true;
                        }

                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    FolderEntity folderEntity = _db.GetFolderByLocalPath(e.FullPath, _folder.DBOrigin);
                    if (folderEntity == null)
                    {
                        // A new folder has no row of its own here; success leads to the reconcile
                        // below, which walks and adds it.
                        success = true;
                    }
                    else
                    {
                        Log.LogDebug0("Folder " + e.FullPath + " already exists");
                        return;
                    }
                }

                if (success)
                {
                    DomainDirector.SyncDriveEngine.StartProcessing();
                    // recursive monitoring is a little bit expensive
                    // only do it if it is a folder
                    if ((attr & NetFileAttributes.Directory) == NetFileAttributes.Directory)
                    {
                        // Builds a temporary WatchedFolder only to reconcile the new subtree; it
                        // is never started.
                        WatchedFolder watchedFolder = new WatchedFolder(e.FullPath, _folder.DBOrigin, _db, _queue);
                        DomainDirector.WatchedFoldersCollection.ReconcileFolder(watchedFolder);
                    }
                }
                else
                {
                    Log.LogError("Could not add file/folder " + e.FullPath);
                }
            }
            catch (Exception e)
            {
                Log.LogError("MarkForUpload failed", e);
            }
        }

        /// <summary>
        ///		Marks the given file or directory to be uploaded.
        ///		this need to be considered of critical use cases, that existing files 
        ///		could be updated, but all the related info on DB not updated, and then unchangedProcess and sync methods
        ///		have no capability to detect any local change, and no update will be performed
        /// </summary>
        /// <param name="args">file event arguments</param>
        private void MarkFileChanged(object args)
        {
            try
            {
                System.IO.FileSystemEventArgs e = (System.IO.FileSystemEventArgs)args;

                Log.LogDebug1("FileModified - " + e.FullPath);
                
                if (!File.Exists(e.FullPath))
                {
                    return;
                }

                NetFileAttributes attr = System.IO.File.GetAttributes(e.FullPath);

                if ((attr & NetFileAttributes.Directory) != NetFileAttributes.Directory
                    && (attr & NetFileAttributes.ReadOnly) != NetFileAttributes.ReadOnly)
                {
                    FileEntity fileEntity = _db.GetFileLocal(e.FullPath, _folder.DBOrigin);
                    if (fileEntity != null)
                    {
                        // Entries that came down from the remote side are not re-uploaded on local
                        // edits.
                        if (fileEntity.Origin == DataModelUtilities.DBOriginRemote)
                        {
                            // if earlier enties were synced down, do not update it
                            // if local file is updated, let it be a new file
                            return;
                        }

                        FileInfo fileInfo = new FileInfo(e.FullPath);

                        //extract the related setting from DB, if one file indicates to be filtered, it shouldn't be uploaded
                        if (PathResolver.ShouldFilter(fileInfo))
                        {
                            return;
                        }

                        if (fileEntity.Status == DataModelUtilities.DBStatusReady || fileEntity.Status == DataModelUtilities.DBStatusStandBy)
                        {
                            if (fileEntity.Operation == DBConstants.SQLDB_OPERATION_DOWNLOAD)
                                return;
                        }

                        // An unchanged write time means the event changed nothing the sync cares
                        // about, for example an attribute touch.
                        if (fileInfo.LastWriteTimeUtc == fileEntity.LastUpdate)
                        {
                            return;
                        }

                        if (fileEntity.Length != fileInfo.Length)
                        {
                            // when the file on disk is modified, actually both the length reflected on
                            // disk and the length in db inconsistent, looping calculation of quota
                            // in other words, quota is reducing before even upload finish of op showQuota
                            if (fileEntity.Status == DataModelUtilities.DBStatusStandBy &&
                                fileEntity.Operation == DBConstants.SQLDB_OPERATION_DELETE_REMOTE)
                            {
                                DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(e.FullPath, fileEntity.Length);
                            }
                            Log.LogDebug0("File: " + e.FullPath + ", FileEntity Length: " + fileEntity.Length + ", FileInfo Length: " + fileInfo.Length + ".");
                            // The change in size is stored in Additional1 and applied to the
                            // total. Example: recorded 1000, now 1500, so delta = 500 is added.
                            long delta = fileInfo.Length - fileEntity.Length;
                            fileEntity.Length = fileInfo.Length;
                            fileEntity.Additional1 = delta.ToString();
                            _db.Update(fileEntity, new string[] { "length", "additional1" });
                            DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(e.FullPath, delta);
                        }
                    
                        if (_db.FileChanged(e.FullPath, _folder.DBOrigin))
                        {
                            DomainDirector.SyncDriveEngine.StartProcessing();
                        }
                        else
                        {
                            Log.LogError("Could not modify file " + e.FullPath);
                        }
                    }//end if filecontract
                } //end if attr
            }//end try
            catch (Exception ex)
            {
                Log.LogError("FileModified failed", ex);
            }
        }

        /// <summary>
        /// When the folder's parent has a rename still pending, the folder's paths are rewritten to
        /// the new parent before use, and the ref is replaced with the row read back from the
        /// database.
        /// </summary>
        private Boolean HandlePendingRename(ref FolderEntity folder)
        {
            String oldParentPath = "";
            String newParentPath = "";
            bool result = _db.IsParentPendingRename(folder.Parent, ref newParentPath, ref oldParentPath);

            // if the file's parent is pending at rename
            // update the allocatedPath in outer method
            if (result)
            {
                String remotePath = folder.RemotePath.Replace(oldParentPath, newParentPath);
                // Builds a local path on the mapped drive from the remote path: "/a/b" becomes
                // "X:\a\b" for drive letter X.
                String allocatedPath = DomainDirector.MappedDriveManager.DriveLetter + ":" + remotePath.Replace('/', System.IO.Path.DirectorySeparatorChar);

                _db.ChangeLocalAndRemoteFolder(folder, allocatedPath, _folder.DBOrigin);
                folder = _db.GetFolderByLocalPath(allocatedPath, _folder.DBOrigin);
            }
            return result;
        }

        /// <summary>
        ///		Marks the given file or directory to be deleted remotely.
        /// </summary>
        /// <param name="args"></param>
        private void MarkForDelete(object args)
        {
            try
            {
                FileSystemEventArgs e = (FileSystemEventArgs)args;
                Log.LogDebug1("MarkForDelete - " + e.FullPath);

                bool toUpdate = false;
                // Is it a file or a folder?
                FileEntity fileEntity = _db.GetFileLocal(e.FullPath, _folder.DBOrigin);
                if (fileEntity != null)
                {
                    if (fileEntity.Origin == DataModelUtilities.DBOriginRemote)
                    {
                        // if earlier enties were synced down, do not update it
                        // if local file is updated, let it be a new file
                        return;
                    }

                    // Backup roots only drop the local record; nothing is deleted remotely.
                    if (_folder.DBOrigin == DataModelUtilities.DBOriginCloudcells)
                    {
                        _db.Remove(fileEntity);
                        return;
                    }

                    if (fileEntity.Operation == DBConstants.SQLDB_OPERATION_DOWNLOAD &&
                        fileEntity.Status == DataModelUtilities.DBStatusStandBy)
                    {
                        return;
                    }

                    //if this file is marked to be updated, while at 
                    //the moment, it considered to be deleted, just delete it to be simple
                    else if (String.IsNullOrEmpty(fileEntity.Remote) || (fileEntity.Operation == DataModelUtilities.DBOperationUpload &&
                        fileEntity.Status == DataModelUtilities.DBStatusStandBy))
                    {
                        // An upload that had not started yet, or a file that never reached the
                        // vault (no remote name, e.g. refused), is simply cancelled, and its size
                        // is taken off the total.
                        DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(e.FullPath, -this.FileSize(ref e));
                        _db.Remove(fileEntity);
                    }

                    //if this file just renamed
                    else if (fileEntity.Operation == DataModelUtilities.DBOperationRename &&
                        fileEntity.Status == DataModelUtilities.DBStatusStandBy)
                    {
                        // For a pending rename, Additional1 holds the path the entity is restored
                        // to before the remote delete is marked.
                        String allocatedPath = fileEntity.Additional1;
                        if (_db.ChangeLocalAndRemoteFilename(fileEntity, allocatedPath))
                        {
                            //and it's local copies restored
                            fileEntity.Remote = allocatedPath;
                            fileEntity.Local = allocatedPath;

                            if (_db.MarkFileForDeleteFromRemote(fileEntity.Parent.RemotePath,
                                fileEntity.Remote, _folder.DBOrigin))
                            {
                                if (_folder != null)
                                {
                                    DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(e.FullPath, -this.FileSize(ref e));
                                }
                                toUpdate = true;
                            }
                        }
                    }
                    else
                    {
                        if (_db.MarkFileForDeleteFromRemote(fileEntity.Parent.RemotePath, fileEntity.Remote, _folder.DBOrigin))
                        {
                            // The file left the pending total when it was uploaded.
                            toUpdate = true;
                        }
                    }
                }
                else // Is a folder
                {
                    FolderEntity folder = _db.GetFolderByLocalPath(e.FullPath, _folder.DBOrigin);
                    if (folder != null)
                    {
                        if (_folder.DBOrigin == DataModelUtilities.DBOriginCloudcells)
                        {
                            _db.RemoveFolder(folder.RowId);
                            return;
                        }

                        // The remote path must reflect any pending parent rename, or the delete
                        // would target a stale remote path.
                        HandlePendingRename(ref folder);
                        if (_db.MarkFolderForDeleteFromRemote(folder.RemotePath, _folder.DBOrigin))
                        {
                            toUpdate = true;
                        }
                        else
                        {
                            Log.LogDebug0("Folder deletion FAILED:" + folder.LocalPath);
                        }
                    }
                }
                if (toUpdate)
                {
                    DomainDirector.SyncDriveEngine.StartProcessing();
                }
                else
                {
                    Log.LogError("Could not delete file " + e.FullPath);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("MarkForDelete", ex);
            }
        }

       /// <summary>
        ///		Handles the combination of deleted and created events, also handles rename of folder.
        /// </summary>
        /// <param name="args"></param>
        private void MarkForRename(object args)
        {
            RenamedEventArgs e = (RenamedEventArgs)args;
            Log.LogInformation("Entering MarkForRename - From " + e.OldFullPath +  " to " + e.FullPath);
            try
            {
                bool isFile = File.Exists(e.FullPath);
                bool isDirectory = Directory.Exists(e.FullPath);

                // The item may be gone or renamed again before this queued work runs.
                if (!isFile && !isDirectory)
                    return;

                bool success = false;
                NetFileAttributes fileAtrrib = File.GetAttributes(e.FullPath);

                if ((fileAtrrib & NetFileAttributes.Hidden) != NetFileAttributes.Hidden)
                {
                    if ((fileAtrrib & NetFileAttributes.Directory) != NetFileAttributes.Directory)
                    {
                        FileInfo fileInfo = new FileInfo(e.FullPath);

                        //extract the related setting from DB, if one file indicates to be filtered, it shouldn't be uploaded
                        if (!PathResolver.ShouldFilter(fileInfo))
                        {
                            // if the renamed file was a temp file, it indicates the existance of a larger file
                            FileInfo oldFileInfo = new FileInfo(e.OldFullPath);
                            // Applications that save through a .tmp file and rename it turn the
                            // temp entry into a real upload.
                            if (oldFileInfo.Extension == ".tmp")
                            {
                                success = _db.PrepareTempFileForUpload(e.OldFullPath, e.FullPath, _folder.DBOrigin);
                            }
                            else
                            {
                                FileEntity fileEntity = _db.GetFileLocal(e.OldFullPath, _folder.DBOrigin);

                                // A file not yet in the database (e.g. renamed right after it was
                                // created) is added for upload under its new name.
                                if (fileEntity == null)
                                {
                                    MarkForUpload(new FileSystemEventArgs(WatcherChangeTypes.Created, fileInfo.DirectoryName, fileInfo.Name));
                                    return;
                                }

                                // rename a file which is about to be added or renamed
                                if (fileEntity.Status == DataModelUtilities.DBStatusStandBy)
                                {
                                    // if this file was to be added, modify the add while the file is yet to be uploaded
                                    if (fileEntity.Operation == DataModelUtilities.DBOperationUpload)
                                    {
                                        if (_db.Remove(fileEntity)) //delete
                                        {
                                            if (_db.AddFileForUpload(e.FullPath, _folder.DBOrigin) != null) //add
                                            {
                                                success = true;
                                            }
                                        }

                                    }
                                    else if (fileEntity.Operation == DataModelUtilities.DBOperationRename)
                                    {
                                        success = _db.ChangeLocalAndRemoteFilename(fileEntity, fileInfo.Name);
                                    }
                                }
                                else if (fileEntity.Origin == DataModelUtilities.DBOriginRemote)
                                {
                                    // For remote-origin files only the local name is updated;
                                    // success stays false, so the error log runs.
                                    fileEntity.Local = fileInfo.Name;
                                    _db.Update(fileEntity, new string[] { "local" });
                                }
                                else
                                {
                                    success = _db.MarkFileForRenameFromLocalPath(e.OldFullPath, e.FullPath, _folder.DBOrigin);
                                }
                            }
                        }
                    }
                    else // Directories dont have to by uploaded. So simply rename directory entries in the database
                    {
                        FolderEntity folderEntity = _db.GetFolderByLocalPath(e.OldFullPath, _folder.DBOrigin);
                        if (folderEntity == null)
                        {
                            object folderAdded = null;

                            // Origins other than ISync and Cloudcells add nothing, and the rename
                            // is logged as failed.
                            switch (_folder.DBOrigin)
                            {
                                case DataModelUtilities.DBOriginISync:

                                    folderAdded = _db.AddFolderLocal(e.FullPath);
                                    break;

                                case DataModelUtilities.DBOriginCloudcells:

                                    folderAdded = _db.AddFolderForBackup(e.FullPath);
                                    break;
                            }

                            if (folderAdded != null)
                            {
                                success = true;

                            }
                        }
                        else
                        {
                            if (folderEntity.Status == DataModelUtilities.DBStatusStandBy)
                            {
                                //update folder add, as this folder is not yet created on the remote end
                                if (folderEntity.Operation == DataModelUtilities.DBOperationUpload)
                                {
                                    folderEntity.LocalPath = e.FullPath;

                                    folderEntity.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(e.FullPath, false);
                                    success = _db.Update(folderEntity, new string[] { "localpath", "remotepath" });
                                }
                                else if (folderEntity.Operation == DataModelUtilities.DBOperationRename)
                                {
                                    success = _db.ChangeLocalAndRemoteFolder(folderEntity, e.FullPath, _folder.DBOrigin);
                                }

                            }
                            else
                            {
                                success = _db.MarkFolderForRenameFromLocalPath(e.OldFullPath, e.FullPath, _folder.DBOrigin);
                            }

                            if (success)
                            {
                                // if this is a sync location folder, update the Watcher
                                if (_folder.DBOrigin == DataModelUtilities.DBOriginCloudcells)
                                {
                                    WatcherEntity watcher = _db.GetWatcher(e.OldFullPath);
                                    if (watcher != null)
                                    {
                                        // Stop runs before the record is changed and Start runs
                                        // last, so the new FileSystemWatcher is built for the new
                                        // path.
                                        this.Stop();
                                        _db.RemoveWatcher(e.OldFullPath);
                                        _db.AddWatcher(e.FullPath);

                                        _folder.Path = e.FullPath;
                                        this.Start(e.FullPath, _queue);
                                    }
                                }
                            }
                        }
                    }
                }
                if (success)
                {
                    DomainDirector.SyncDriveEngine.StartProcessing();
                }
                else
                {
                    Log.LogError("Could not rename " + e.OldFullPath + " to " + e.FullPath);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("MarkForRename", ex);
            }

            Log.LogInformation("Leaving MarkForRename - From " + e.OldFullPath + " to " + e.FullPath);
        }

        private bool IsFolder(string path)
        {
            return Directory.Exists(path);
        }

        private void AddFolderToBackupSet(object path)
        {
            // Entry point for the queue, which passes the path as an object.
            AddFolderToBackupSet(new DirectoryInfo(path.ToString()));
        }

        private void AddFolderToBackupSet(DirectoryInfo path)
        {
            WatchedFolder watchedFolder = new WatchedFolder(path.FullName, _folder.DBOrigin, _db, _queue);
            DomainDirector.WatchedFoldersCollection.ReconcileFolder(watchedFolder);
        }


        #endregion
    }
}

/*
 * Turns file-system watcher notifications for one monitored backup folder into database records
 * marked as waiting for backup, and raises events so other code can react. Each public event-args
 * handler logs the path and passes the args, together with a callback to the matching object
 * overload, to the queue provider's AddToBufferAndEmpty. The object overloads cast the args back,
 * inspect the disk and update the database through AddFile, AddFolder, RenameFile, DeleteFile or
 * DeleteFolder. Renames and deletions of the monitored folder itself bypass the queue and raise
 * OnParentRenamed or OnParentDeleted directly. Exceptions in the object overloads, and failed
 * writes in AddFile and AddFolder, are logged and reported through OnError.
 */
namespace JalvaRia.SyncDrive.Domain.DomainModel.Backup
{
	using System;
	using JalvaRia.Common;
	using JalvaRia.SyncDrive.Domain.DataModel;

	public class BackupFolderMonitorEventHandler
	{
		/// <summary>
		/// Result of GetDiskObjectType; eUnknown means neither the disk nor the database knows the
		/// path.
		/// </summary>
		internal enum DiskObjectType
		{
			eDirectory,
			eFile,
			eUnknown
		};

		#region Required Delegate Definition
		public delegate void ParentDeletedHandler();
		public delegate void ParentRenamedHandler(string newPath);
		public delegate void FileUploadWaitingHandler(System.IO.FileInfo file);
		public delegate void FileDeleteWaitingHandler(System.IO.FileInfo file);
		public delegate void FileRenameWaitingHandler(System.IO.FileInfo current, System.IO.FileInfo renamed);
		public delegate void FolderDeleteWaitingHandler(System.IO.DirectoryInfo folder);
		public delegate void FolderUploadWaitingHandler(System.IO.DirectoryInfo folder);
		public delegate void ErrorHandler(long operation, string path);
		#endregion

		#region Required Event Definition

		public event ParentDeletedHandler OnParentDeleted;
		public event ParentRenamedHandler OnParentRenamed;
		public event FileUploadWaitingHandler OnFileUploadWaiting;
		public event FileDeleteWaitingHandler OnFileDeleteWaiting;
		public event FileRenameWaitingHandler OnFileRenameWaiting;
		public event FolderDeleteWaitingHandler OnFolderDeleteWaiting;
		public event FolderUploadWaitingHandler OnFolderUploadWaiting;
		public event ErrorHandler OnError;
		#endregion

		/// <summary>
		/// Shared by all handlers; every lookup and write here passes DEVICE_ID_WINDOWS as the
		/// device.
		/// </summary>
		internal IDBProvider Db;
		internal IDBQueueProvider Queue;
		internal ILogging Logging;
		/// <summary>
		/// Full path of the monitored folder, compared by exact string equality in Renamed and
		/// Deleted, so a path differing only in case or a trailing separator does not match.
		/// </summary>
		internal string Parent;

		public BackupFolderMonitorEventHandler(IDBProvider db, IDBQueueProvider queue, string parent, ILogging logging)
		{
			this.Db = db;
			this.Queue = queue;
			this.Logging = logging;
			this.Parent = parent;
			this.Logging.LogDebug0(CommonLogging.CommonSource.Backup, "BackupFolderMonitorEventHandler.BackupFolderMonitorEventHandler()");
		}

		/// <summary>
		/// Logs logOut, then passes operation and path to any OnError subscribers; logOut is often
		/// just an exception message.
		/// </summary>
		internal void Error(string logOut, long operation, string path)
		{
			this.Logging.LogError(CommonLogging.CommonSource.Backup, logOut);
			if (this.OnError != null)
				this.OnError(operation, path);
		}

		internal bool IsDirectory(System.IO.FileAttributes attr) { return (attr & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory; }

		/// <summary>
		/// Used for deletions, where the path is usually gone: GetAttributes then throws, the empty
		/// catch swallows it, and the database lookups below decide the type.
		/// </summary>
		internal DiskObjectType GetDiskObjectType(string path) 
		{
			try
			{
				System.IO.FileAttributes attr = System.IO.File.GetAttributes(path);
				if ((attr & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
					return DiskObjectType.eDirectory;
				else
					return DiskObjectType.eFile;
			}
			catch (Exception) { }

			// no longer on disk, so ask the database what it was
			if (this.Db.GetFolderByLocalPath(path, SyncDriveConstants.DEVICE_ID_WINDOWS) != null)
				return DiskObjectType.eDirectory;
			// The folder lookup runs first, so a path recorded as both a folder and a file is
			// classified as a directory.
			if (this.Db.GetFileLocal(path, SyncDriveConstants.DEVICE_ID_WINDOWS) != null)
				return DiskObjectType.eFile;

			return DiskObjectType.eUnknown;
		}

		/// <summary>
		/// Skips hidden items and names whose extension is exactly ".tmp"; the comparison is
		/// case-sensitive, so "report.tmp" is skipped but "report.TMP" is processed.
		/// </summary>
		internal bool ShouldProcess(System.IO.FileAttributes attr, System.IO.FileInfo info) 
		{
			return !((attr & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden) && info.Extension != ".tmp";
		}

		public void Created(System.IO.FileSystemEventArgs args)
		{
			this.Logging.LogDebug0(CommonLogging.CommonSource.Backup, "BackupFolderMonitorEventHandler.Created:" + args.FullPath);
			this.Queue.AddToBufferAndEmpty(args, new ExecuteMessage(this.Created));
		}

		public void Created(object args)
		{
			// The cast sits outside the try, so args of the wrong type throw to the caller instead
			// of reaching Error.
			System.IO.FileSystemEventArgs _args = (System.IO.FileSystemEventArgs)args;
			try
			{
				// Throws if the item vanished before this callback ran; the catch then reports the
				// path through Error.
				System.IO.FileAttributes attr = System.IO.File.GetAttributes(_args.FullPath);
				if (IsDirectory(attr))
					AddFolder(new System.IO.DirectoryInfo(_args.FullPath));
				else
				{
					System.IO.FileInfo info = new System.IO.FileInfo(_args.FullPath);
					if (ShouldProcess(attr, info))
						AddFile(info);
				}
			}
			catch (Exception ex)
			{ 
				this.Error(ex.Message, SyncDriveConstants.OPERATION_BACKUP_UPLOAD, _args.FullPath);
			}
		}

		/// <summary>
		/// Inserts a new folder row, or re-marks an existing one as upload waiting, then raises
		/// OnFolderUploadWaiting on success or Error on failure.
		/// </summary>
		internal void AddFolder(System.IO.DirectoryInfo info)
		{
			bool result = false;
			FolderEntity folder = this.Db.GetFolderByLocalPath(info.FullName, SyncDriveConstants.DEVICE_ID_WINDOWS);
			if (folder == null)
			{
				// When the parent folder has no row, 0 is stored as the parent id.
				FolderEntity parent = this.Db.GetFolderByLocalPath(info.Parent.FullName, SyncDriveConstants.DEVICE_ID_WINDOWS);
				long rowid = this.Db.QuickPathInsert(
					info.FullName, 
					DataModelUtilities.GenerateRemotePathOptionallyWithRoot(info.FullName, true), 
					((parent == null) ? 0 : parent.RowId), 
					SyncDriveConstants.OPERATION_BACKUP_UPLOAD, 
					SyncDriveConstants.STATUS_BACKUP_WAITING,
					SyncDriveConstants.DEVICE_ID_WINDOWS);
				// Only a row id above zero counts as a successful insert.
				result = rowid > 0;
			}
			else 
			{
				folder.Operation = SyncDriveConstants.OPERATION_BACKUP_UPLOAD;
				folder.Status = SyncDriveConstants.STATUS_BACKUP_WAITING;
				// Only the operation and status columns are written; other stored fields keep
				// their values.
				result = this.Db.Update(folder, new string[] {	DBConstants.TABLE_FOLDER_OPERATION, DBConstants.TABLE_FOLDER_STATUS });
			}

			if (result)
			{
				if (this.OnFolderUploadWaiting != null)
					this.OnFolderUploadWaiting(info);
			}
			else
				this.Error("Could not add " + info.FullName, SyncDriveConstants.OPERATION_BACKUP_UPLOAD, info.FullName);
		}

		/// <summary>
		/// Mirrors AddFolder for files; a non-null result from AddFileForUpload counts as success.
		/// </summary>
		internal void AddFile(System.IO.FileInfo file)
		{
			bool result = false;
			FileEntity entity = this.Db.GetFileLocal(file.FullName, SyncDriveConstants.DEVICE_ID_WINDOWS);
			if (entity == null)
				result = (this.Db.AddFileForUpload(file.FullName, SyncDriveConstants.DEVICE_ID_WINDOWS) != null);
			else 
			{
				entity.Operation = SyncDriveConstants.OPERATION_BACKUP_UPLOAD;
				entity.Status = SyncDriveConstants.STATUS_BACKUP_WAITING;
				result = this.Db.Update(entity, new string[] {	DBConstants.TABLE_FILE_OPERATION, DBConstants.TABLE_FILE_STATUS });
			}

			if (result)
			{
				if (this.OnFileUploadWaiting != null)
					this.OnFileUploadWaiting(file);
			}
			else
				this.Error("Could not add " + file.FullName, SyncDriveConstants.OPERATION_BACKUP_UPLOAD, file.FullName);
		}

		public void Changed(System.IO.FileSystemEventArgs args)
		{
			this.Logging.LogDebug0(CommonLogging.CommonSource.Backup, "BackupFolderMonitorEventHandler.Changed:" + args.FullPath);
			this.Queue.AddToBufferAndEmpty(args, new ExecuteMessage(this.Changed));
		}

		public void Changed(object args)
		{
			System.IO.FileSystemEventArgs _args = (System.IO.FileSystemEventArgs)args;
			try
			{
				System.IO.FileAttributes attr = System.IO.File.GetAttributes(_args.FullPath);
				// Directory change notifications are dropped; only visible, non-temporary files
				// are re-marked for upload.
				if (!IsDirectory(attr))
				{
					System.IO.FileInfo info = new System.IO.FileInfo(_args.FullPath);
					if (ShouldProcess(attr, info))
						AddFile(info);
				}
			}
			catch (Exception ex) 
			{ 
				this.Error(ex.Message, SyncDriveConstants.OPERATION_BACKUP_UPLOAD, _args.FullPath);
			}
		}

		public void Renamed(System.IO.RenamedEventArgs args)
		{
            this.Logging.LogDebug0(CommonLogging.CommonSource.Backup, "BackupFolderMonitorEventHandler.Renamed:" + args.OldFullPath + " => " + args.FullPath);
			// The monitored folder's own rename is reported immediately with its new path, never
			// queued.
			if (this.Parent == args.OldFullPath)
			{
                this.Logging.LogDebug0(CommonLogging.CommonSource.Backup, "BackupFolderMonitorEventHandler.Renamed parent folder has been renamed");
				if (this.OnParentRenamed != null)
					this.OnParentRenamed(args.FullPath);
			}
			else
				this.Queue.AddToBufferAndEmpty(args, new ExecuteMessage(this.Renamed));
		}

		public void Renamed(object args)
		{
			System.IO.RenamedEventArgs _args = (System.IO.RenamedEventArgs)args;
			try
			{
				System.IO.FileAttributes attr = System.IO.File.GetAttributes(_args.FullPath);
				// Renamed directories are ignored here; only file renames reach RenameFile.
				if (!IsDirectory(attr))
				{
					System.IO.FileInfo info = new System.IO.FileInfo(_args.FullPath);
					if (ShouldProcess(attr, info))
						this.RenameFile(info, new System.IO.FileInfo(_args.OldFullPath));
				}
			}
			catch (Exception ex) 
			{ 
				this.Error(ex.Message, SyncDriveConstants.OPERATION_BACKUP_UPLOAD, _args.FullPath);
			}
		}

		/// <summary>
		/// Finds the record by the old path; a file the database never saw is treated as newly
		/// created via AddFile.
		/// </summary>
		internal void RenameFile(System.IO.FileInfo currentName, System.IO.FileInfo oldName)
		{
			FileEntity file = this.Db.GetFileLocal(oldName.FullName, SyncDriveConstants.DEVICE_ID_WINDOWS);
			if (file == null)
			{
				// not known yet, so just add it
				this.AddFile(currentName);
				return;
			}

            // Local receives only the file name, not the full path.
            file.Local = currentName.Name;

			string[] updateFields;
			// A file still waiting for its first upload keeps that pending operation and status,
			// so only its name column changes.
			if ((file.Status == SyncDriveConstants.STATUS_BACKUP_WAITING) && (file.Operation == SyncDriveConstants.OPERATION_BACKUP_UPLOAD))
			{
                updateFields = new string[] { DBConstants.TABLE_FILE_LOCAL };
			}
			else
			{
                // Otherwise the old name is kept in Additional1 and the record becomes a
                // rename-only job. Example: "a.txt" renamed to "b.txt" stores Local "b.txt" and
                // Additional1 "a.txt".
                file.Additional1 = oldName.Name;
                file.Operation = SyncDriveConstants.OPERATION_BACKUP_RENAMEONLY;
                file.Status = SyncDriveConstants.STATUS_BACKUP_WAITING;
                file.Local = currentName.Name;
                updateFields = new string[] { DBConstants.TABLE_FILE_LOCAL, DBConstants.TABLE_FILE_OPERATION, DBConstants.TABLE_FILE_STATUS, DBConstants.TABLE_FIELD_ADDITIONAL1 };
			}

            // A failed update raises no event and is not reported through Error.
            if (this.Db.Update(file, updateFields))
			{
				if (this.OnFileRenameWaiting != null)
					this.OnFileRenameWaiting(currentName, oldName);
			}
		}
		
		public void Deleted(System.IO.FileSystemEventArgs args)
		{
			this.Logging.LogDebug0(CommonLogging.CommonSource.Backup, "BackupFolderMonitorEventHandler.Deleted:" + args.FullPath);
			// Deletion of the monitored folder itself is reported immediately, never queued.
			if (this.Parent == args.FullPath)
			{
                this.Logging.LogDebug0(CommonLogging.CommonSource.Backup, "BackupFolderMonitorEventHandler.Deleted parent folder has been deleted");
				if (this.OnParentDeleted != null)
					this.OnParentDeleted();
			}
			else
				this.Queue.AddToBufferAndEmpty(args, new ExecuteMessage(this.Deleted));
		}

		public void Deleted(object args)
		{
			System.IO.FileSystemEventArgs _args = (System.IO.FileSystemEventArgs)args;
			try
			{
				// By this point the path is normally gone from disk, so the database lookups in
				// GetDiskObjectType usually decide the branch.
				switch (this.GetDiskObjectType(_args.FullPath))
				{
					case DiskObjectType.eDirectory:
						this.DeleteFolder(new System.IO.DirectoryInfo(_args.FullPath));
						break;

					case DiskObjectType.eFile:
						this.DeleteFile(new System.IO.FileInfo(_args.FullPath));
						break;

					default:
						// A path recorded in neither folders nor files cannot be classified and is
						// reported as an error.
						this.Error("Cannot determine file or folder", SyncDriveConstants.OPERATION_BACKUP_UPLOAD, _args.FullPath);
						break;
				}
			}
			catch (Exception ex)
			{
				this.Error(ex.Message, SyncDriveConstants.OPERATION_BACKUP_UPLOAD, _args.FullPath);
			}
		}

		/// <summary>
		/// Removes the folder's row by RowId and then raises OnFolderDeleteWaiting; folders without
		/// a row, or a failed removal, are silently ignored.
		/// </summary>
		void DeleteFolder(System.IO.DirectoryInfo folder)
		{
			FolderEntity entity = this.Db.GetFolderByLocalPath(folder.FullName, SyncDriveConstants.DEVICE_ID_WINDOWS);
			if (entity != null)
			{
                if (this.Db.RemoveFolder(entity.RowId))
				{
					if (this.OnFolderDeleteWaiting != null)
						this.OnFolderDeleteWaiting(folder);
				}
			}
		}

		/// <summary>
		/// Same as DeleteFolder for files: the row is removed before OnFileDeleteWaiting fires, and
		/// unknown files are ignored.
		/// </summary>
		void DeleteFile(System.IO.FileInfo file)
		{
			FileEntity entity = this.Db.GetFileLocal(file.FullName, SyncDriveConstants.DEVICE_ID_WINDOWS);
			if (entity != null)
			{
				if (this.Db.Remove(entity))
				{
					if (this.OnFileDeleteWaiting != null)
						this.OnFileDeleteWaiting(file);
				}
			} 
		}
	}
}

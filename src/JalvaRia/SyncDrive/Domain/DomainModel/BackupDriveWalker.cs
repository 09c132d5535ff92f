/*
 * Walks a local folder tree and reconciles it with its backup records. Each folder is given a
 * record if it has none. Subfolders are walked before the folder's own files. New non-hidden files
 * are added, and changed files are marked again. Inconsistent file records are dropped. Records of
 * files and folders gone from disk are then removed when they have no remote path. The stop flag
 * is checked before each subfolder, file and record, so a stopped walk unwinds returning false.
 */
using System;
using System.Collections.Generic;
using System.IO;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Uses the base class's database, root path, stop flag and hash-based change check.
    /// </summary>
    public class BackupDriveWalker : DriveWalker
    {
        /// <summary>
        /// Operation 0 is treated as no operation in the consistency check below.
        /// </summary>
        private const long FolderTypeBackup = DBConstants.ORIGIN_BACKUP;
        private const long OperationNone = 0;
        private const long OperationDelete = DBConstants.SQLDB_OPERATION_DELETE_REMOTE;
        private const long StatusPending = DBConstants.SQLDB_STATUS_PENDING;
        private const long StatusSynced = DBConstants.SQLDB_STATUS_SYNCED;

        public BackupDriveWalker(String path, int maxFilesPerSync, IDBProvider db)
            : base(path, maxFilesPerSync, db)
        {
        }

        public override bool Go()
        {
            return Go(_parentFolder);
        }

        /// <summary>
        /// Walks one folder and, through recursion, everything below it. Returns false only when
        /// Stop was called. Errors inside a folder are logged and the result is still true.
        /// </summary>
        protected override bool Go(string parentFolder)
        {
            if (_stopped)
                return (!_stopped);
            try
            {
                FolderEntity parent;
                if ((parent = _db.GetFolderByLocalPath(parentFolder, FolderTypeBackup)) == null)
                {
                    // A folder with no backup record gets one before its contents are read, so
                    // parent is set for the file lookups below.
                    parent = _db.AddFolderForBackup(parentFolder);
                }
                else
                {
                    Log.LogDebug0("BackupDriveWalker: Folder    = " + parentFolder);
                    Log.LogDebug0("BackupDriveWalker: Operation = " + parent.Operation);
                    Log.LogDebug0("BackupDriveWalker: Status    = " + parent.Status);

                    // A folder waiting for remote deletion is skipped with its whole subtree. No
                    // subfolder, file or cleanup pass runs, and the result is true unless stopped.
                    if (parent.Operation == OperationDelete && parent.Status == StatusPending)
                    {
                        return !_stopped;
                    }

                    // The comparison is true in two cases: no operation with pending status, or
                    // some operation with a non-pending status. In both cases the record is reset
                    // to no operation and synced, and only those two columns are written back.
                    if ((parent.Operation == OperationNone) == (parent.Status == StatusPending))
                    {
                        Log.LogError("BackupDriveWalker : " + parent.LocalPath + ": A non-zero operation detected without status set to pending");
                        parent.Operation = OperationNone;
                        parent.Status = StatusSynced;
                        _db.Update(parent, new[] { "status", "operation" });
                        Log.LogError("BackupDriveWalker : " + parent.LocalPath + ": Operation reset to 0 and status reset to synced");
                    }
                }

                DirectoryInfo folder = new DirectoryInfo(parentFolder);

                DirectoryInfo[] subFolders = folder.GetDirectories();
                // Walk each folder for local files to possibly update/upload, passing regular filepath
                foreach (DirectoryInfo subFolder in subFolders)
                {
                    if (_stopped)
                        return (!_stopped);
                    // The recursive result is ignored. Each call catches its own exceptions, so an
                    // unreadable subfolder is logged and its siblings are still walked.
                    if (parentFolder.Length > 3)
                        Go(folder.FullName + Path.DirectorySeparatorChar + subFolder.Name);
                    else
                        Go(folder.FullName + subFolder.Name); // If parentFolder is "X:\" then we don't want a "\" before the filename
                }

                foreach (FileInfo file in folder.GetFiles())
                {
                    if (_stopped)
                        return (!_stopped);

                    if (PathResolver.ShouldFilter(file))
                    {
                        continue;
                    }

                    FileEntity currentEntity;

                    // The lookup uses the folder record's row id and the bare file name, not the
                    // full path.
                    currentEntity = _db.GetFileLocal(parent.RowId, file.Name);

                    if (currentEntity == null)
                    {
                        // Hidden files are skipped only when they have no record. A hidden file
                        // already recorded still goes through the checks below.
                        if ((file.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                        {
                            _db.AddFileForUpload(file.FullName, FolderTypeBackup);
                        }
                    }
                    else
                    {

                        // Pending records are only logged, with the message chosen by which value
                        // is empty. They are neither checked for changes nor removed.
                        if (currentEntity.Status == StatusPending)
                        {
                            if (String.IsNullOrEmpty(currentEntity.Remote))
                            {
                                Log.LogDebug2("BackupDriveWalker: Empty remote " + currentEntity.Remote);
                            }
                            else if (String.IsNullOrEmpty(currentEntity.Local))
                            {
                                Log.LogDebug2("BackupDriveWalker: Empty local " + currentEntity.Local);
                            }
                            else
                            {
                                Log.LogDebug2("BackupDriveWalker: SQLDB_STATUS_PENDING for " + currentEntity.Operation + " operation for " + currentEntity.Local);
                            }

                        }
                        else
                        {
                            // All four checks run, so every problem is logged rather than only the
                            // first. A zero file time stands for a timestamp that was never set.
                            bool errorDetected = false;

                            if (String.IsNullOrEmpty(currentEntity.Remote))
                            {
                                Log.LogError("BackupDriveWalker: Empty remote " + currentEntity.Remote + " - Local = " + currentEntity.Local);
                                errorDetected = true;
                            }

                            if (String.IsNullOrEmpty(currentEntity.Local))
                            {
                                Log.LogError("BackupDriveWalker: Empty local " + currentEntity.Local + " - Remote = " + currentEntity.Remote);
                                errorDetected = true;
                            }

                            if (currentEntity.LastUpdate == DateTime.FromFileTimeUtc(0))
                            {
                                Log.LogError("BackupDriveWalker: file.LastUpdate is null");
                                errorDetected = true;
                            }

                            if (currentEntity.RemoteUpdate == DateTime.FromFileTimeUtc(0))
                            {
                                Log.LogError("BackupDriveWalker: file.RemoteUpdate is null");
                                errorDetected = true;
                            }

                            if (errorDetected)
                            {
                                // Do not delete the record if it has Additional1 "VaultNoSpaceException"
                                if (currentEntity.Additional1 != "VaultNoSpaceException")
                                {
                                    // delete the record
                                    Log.LogError("BackupDriveWalker: errorDetected - Removing record from database");
                                    // After removal, a later walk finds no record and takes the
                                    // add path above, unless the file is hidden.
                                    _db.Remove(currentEntity);
                                }
                            }
                            else
                            {
                                // With no stored hash this always reports unchanged, so such
                                // records are never queued again from here.
                                if (HasFileChanged(file, currentEntity))
                                {
                                    Log.LogDebug0("BackupDriveWalker: The file " + file.FullName + " has changed, readding for backup");
                                    _db.FileChanged(file.FullName, FolderTypeBackup);
                                }
                            }
                        }

                    }
                }

                // This cleanup pass removes records only when the record is not pending, has a
                // local name, has an empty remote value, and its file is missing. A record with a
                // remote value stays even if the file is gone.
                List<FileEntity> files = _db.GetFilesLocal(parentFolder, FolderTypeBackup);

                if (files != null)
                {
                    foreach (FileEntity file in files)
                    {
                        if (_stopped)
                            return (!_stopped);
                        // If the file no longer exists and its current status is not PENDING (file being adding), delete it
                        if (((file.Status != StatusPending)) && (!String.IsNullOrEmpty(file.Local)))
                        {
                            if ((!File.Exists(parentFolder + Path.DirectorySeparatorChar + file.Local)) && (String.IsNullOrEmpty(file.Remote)))
                                _db.Remove(file);
                        }
                    }
                }

                // check folders to make sure they exist locally, if they do not exist, remove them
                Dictionary<string, FolderEntity> folders = _db.GetFoldersLocal(parentFolder, FolderTypeBackup);

                // A folder record is removed only when it is not pending, its path is longer than
                // a drive root, its directory is missing, and its RemotePath is empty. A record
                // with a remote path stays.
                if (folders != null)
                {
                    foreach (FolderEntity fold in folders.Values)
                    {
                        if (_stopped)
                            return (!_stopped);

                        // If there was a null entity for the local item, we don't want to delete it
                        if (fold == null)
                            continue;

                        // Drive cannot be deleted (length would be 3), also checking for status not to be pending (folder being added) and making sure remote parent is empty
                        if ((fold.LocalPath.Length > 3) && (fold.Status != StatusPending))
                        {
                            if ((!String.IsNullOrEmpty(fold.LocalPath)) && (!Directory.Exists(fold.LocalPath)) && (String.IsNullOrEmpty(fold.RemotePath)))
                            {
                                Log.LogDebug0("BackupDriveWalker:  [REMOVE]: False returned by System.IO.Directory.Exists(" + fold.LocalPath + "); - deleting [local]");
                                // Removal is by row id, not by path.
                                _db.RemoveFolder(fold.RowId);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in this folder, such as an access error from GetDirectories
                // or GetFiles, ends the walk of this folder. Any passes not yet reached are
                // skipped for it.
                Log.LogError("BackupDriveWalker: " + ex.Message);
                Log.LogError("BackupDriveWalker: " + ex.ToString());
            }

            return (!_stopped);
        }
    }
}

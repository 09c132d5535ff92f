/*
 * Walks a remote vault repository's folder tree and turns its differences from the local sync
 * database into pending operations. Go fetches the repository, and only when its lastModified is
 * newer than LastModified does GetDelta load the root and ProcessFolder recurse depth-first,
 * re-fetching only child folders whose stored RemoteUpdate is older. Each visited folder ends in
 * ApplyToDB, which queues downloads through ProcessFile and then marks local folders and files
 * that vanished remotely for deletion. The pending-download counter and the Interrupted flag,
 * shared across the walk, decide afterwards whether LastModified may advance, so an incomplete
 * walk is repeated on the next Go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.ServiceProcess;

using storage = JalvaRia.SyncDrive.Domain.DataModel;
using rest = JalvaRia.SyncDrive.Domain.RESTModel;
using common = JalvaRia.Common;
using enums = JalvaRia.SyncDrive.Domain.DomainModel.Enumerations;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class VaultWalker : IDisposable
    {
        private rest.IVaultProvider _vault;
        private storage.IDBProvider _db;
        private string _repo;
        private string _userUid;
        private DateTime _startTime;
        private string _drivePath;
        /// <summary>
        /// Files queued for download during the current Go; reset at its start and compared with
        /// DomainConstants.MaxPendingFiles to cut the walk short.
        /// </summary>
        private uint _pendingFileCount;

        /// <summary>
        /// Repository snapshot taken by Go; MarkFilesForDeletion reads its lastModified, so it must
        /// be set before any folder is applied.
        /// </summary>
        private rest.Repository _currentRepo;

        /// <summary>
        /// Repository timestamp of the last completed walk; the constructor seeds it with a fixed
        /// early value so the first Go walks any repository modified after it.
        /// </summary>
        public DateTime LastModified { get; set; }
        /// <summary>
        /// Both are reset by Go; AllFilesProcessed turns false when the pending cap was exceeded,
        /// and Interrupted turns true when MarkFilesForDeletion meets a file still being synced.
        /// </summary>
        public bool AllFilesProcessed { get; set; }
        public bool Interrupted { get; set; }
        public bool Stop { get; set; }

        public VaultWalker(rest.IVaultProvider vault, storage.IDBProvider db, string repo, string userUid, DateTime start, string drivePath)
        {
            _vault = vault;
            _db = db;
            _repo = repo;
            _userUid = userUid;
            _startTime = start;
            _drivePath = drivePath;
            LastModified = new DateTime(2000, 1, 1);
            AllFilesProcessed = true;
            Stop = false;
        }

        /// <summary>
        /// Returns true on every path; callers learn the outcome from AllFilesProcessed and
        /// Interrupted instead.
        /// </summary>
        public bool Go()
        {
            AllFilesProcessed = true;
            Interrupted = false;
            _pendingFileCount = 0;

            _currentRepo = _vault.GetRepository(_userUid, _repo);
            // A null repository, or one not modified since the last completed walk, leaves
            // LastModified and the database untouched.
            if (_currentRepo != null && _currentRepo.lastModified > LastModified)
            {
                GetDelta();
                // LastModified advances only when the walk stayed under the cap and was not
                // interrupted; otherwise the next Go repeats the walk from the same baseline.
                if (_pendingFileCount > DomainConstants.MaxPendingFiles)
                {
                    common.Log.LogDebug0("DeltaSyncDB.Go: AllFilesProcessed = false");
                    AllFilesProcessed = false;
                }
                else if (!Interrupted)
                    LastModified = _currentRepo.lastModified;
            }
            return true;
        }

        /// <summary>
        /// Joins a parent path and a name with one slash: ("/", "docs") gives "/docs", ("/a", "b")
        /// gives "/a/b", an empty or null parent returns the name alone, and the name "/" always
        /// returns "/".
        /// </summary>
        private string GetPath(string parent, string name)
        {
            if (name == "/")
                return name;

            string path = name;
            if (!String.IsNullOrEmpty(parent))
                path = parent + (parent != "/" ? "/" : "") + name;

            return path;
        }

        /// <summary>
        /// Applies one folder's listing: queues its files, then marks vanished children for
        /// deletion, and only then records the folder's versionCreated as its RemoteUpdate.
        /// </summary>
        private void ApplyToDB(rest.VaultFolder parent, rest.VaultFile[] files)
        {
            // Protezione di 64k file
            if (_pendingFileCount > DomainConstants.MaxPendingFiles)
                return;

            if (files != null)
            {
                foreach (rest.VaultFile file in files)
                {
                    // Returning mid-folder also skips the deletion marking and the RemoteUpdate
                    // write below, so this folder still looks stale and ProcessFolder revisits it
                    // on the next walk.
                    if (_pendingFileCount > DomainConstants.MaxPendingFiles)
                        return;
                    if (file != null)
                        ProcessFile(file);
                }
            }
            MarkFoldersForDeletion(parent);
            MarkFilesForDeletion(parent);
            common.FolderEntity folder = _db.GetFolderByRemotePath(storage.DataModelUtilities.GetFolderPath(parent.name, parent.parentPath), storage.DBConstants.ORIGIN_SYNC);
            if (folder != null)
            {
                folder.RemoteUpdate = parent.versionCreated;
                _db.Update(folder, "remoteupdate");
            }
        }

        /// <summary>
        /// A remotely deleted folder is marked as a whole; otherwise every DB subfolder missing
        /// from the remote listing is marked, except those still Created or Pending locally.
        /// </summary>
        internal void MarkFoldersForDeletion(rest.VaultFolder folder)
        {
            string folderPath = storage.DataModelUtilities.GetFolderPath(folder.name, folder.parentPath);
            common.FolderEntity tfolder = _db.GetFolderByRemotePath(folderPath, storage.DBConstants.ORIGIN_SYNC);

            if (tfolder != null)
            {

                if (folder.deleted)
                {
                    _db.MarkFolderForDeleteFromRemotePath(tfolder.RemotePath, storage.DBConstants.ORIGIN_SYNC);
                    return;
                }

                // Keys are the children's remote paths; matching remote entries are removed so
                // only vanished ones remain, and entries nulled by ProcessFolder are skipped and
                // so stay in the set.
                Dictionary<string, common.FolderEntity> dbFolders = _db.GetFoldersRemote(tfolder.RemotePath, storage.DBConstants.ORIGIN_SYNC);
                if (folder.folders != null)
                {
                    foreach (rest.VaultFolder f in folder.folders)
                    {
                        if (f != null)
                        {
                            // Builds the child's remote path, e.g. parentPath "/a" and name "b"
                            // give "/a/b", while parentPath "/" gives "/b".
                            string path = f.parentPath + (f.parentPath.EndsWith("/")?"":"/") + f.name;
                            if (dbFolders.ContainsKey(path))
                                dbFolders.Remove(path);
                        }
                    }
                }

                foreach (var keypair in dbFolders)
                {
                    common.FolderEntity sf = dbFolders[keypair.Key];
                    if ((long)enums.SyncStatus.Created != sf.Status && (long)enums.SyncStatus.Pending != sf.Status)
                        _db.MarkFolderForDeleteFromRemotePath(keypair.Key, storage.DBConstants.ORIGIN_SYNC);
                }
            }
        }

        /// <summary>
        /// Candidates start as every DB file in the folder with a non-empty Remote name; names
        /// still listed remotely and not deleted are removed, and each remaining candidate is
        /// checked against its local record before being marked DeleteLocal.
        /// </summary>
        internal void MarkFilesForDeletion(rest.VaultFolder folder)
        {
            List<common.FileEntity> files;
            string folderPath;
            Dictionary<string, common.FileEntity> deletedFilesCanBeDeleted;
            common.FileEntity localFile;

            folderPath = storage.DataModelUtilities.GetFolderPath(folder.name, folder.parentPath);
            files = _db.GetFilesRemote(folderPath, storage.DBConstants.ORIGIN_SYNC);
            if (files != null)
            {
                deletedFilesCanBeDeleted = new Dictionary<string, common.FileEntity>();
                foreach (common.FileEntity f in files)
                {
                    if (f != null)
                    {
                        // Dictionary.Add throws if two DB files in the folder share a Remote name.
                        if (f.Remote.Length > 0)
                            deletedFilesCanBeDeleted.Add(f.Remote, f);
                    }
                }

                // Remote files flagged deleted, and those nulled by ProcessFolder as deleted or
                // renamed, stay candidates.
                if (folder.files != null)
                    foreach (rest.VaultFile f in folder.files)
                        if (f != null)
                        {
                            if (deletedFilesCanBeDeleted.ContainsKey(f.name))
                            {
                                if (!f.deleted)
                                {
                                    deletedFilesCanBeDeleted.Remove(f.name);
                                    continue;
                                }
                            }
                        }

                foreach (var keypair in deletedFilesCanBeDeleted)
                {

                    localFile = _db.GetFileLocal(keypair.Value.Parent.RemotePath, keypair.Value.Remote, storage.DBConstants.ORIGIN_SYNC);

                    if (localFile != null)
                    {
                        // A file still being created, uploaded or downloaded cannot be judged yet;
                        // setting Interrupted keeps Go from advancing LastModified, so the
                        // repository is walked again later.
                        if ((long)enums.SyncStatus.Created == localFile.Status || (long)enums.SyncStatus.Pending == localFile.Status || (long)enums.SyncStatus.PendingDownload == localFile.Status)
                        {
                            common.Log.LogDebug0("File being processed sync not completed. Reschedule...");
                            Interrupted = true;
                        }
                        else
                        {
                            // A local upload newer than the repository snapshot is not yet
                            // reflected on the server, so its absence there does not mean
                            // deletion.
                            if (localFile.RemoteUpdate > _currentRepo.lastModified && (long)enums.SyncOperation.Upload == localFile.Operation)
                            {
                                common.Log.LogDebug0("File modified AFTER repo-snapshot: NOT acting on...");
                                continue;
                            }

                            // A pending upload tied to this row means the file is still being
                            // assembled, so it is left alone.
                            if (_db.GetPendingUploadByParent(localFile.RowId) != null)
                            {
                                common.Log.LogDebug0("File was marked for deletion but is actually is pending assembly...");
                                continue;
                            }

                            // Queues removal of the local copy; operation and status are written
                            // in one update.
                            localFile.Operation = (long)enums.SyncOperation.DeleteLocal;
                            localFile.Status = (long)enums.SyncStatus.Pending;
                            _db.Update(localFile, "operation", "status");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method asks the VM to generate all the parent folders of a newly added remote [file or folder]
        /// </summary>
        /// <param name="path"></param>
        /// <param name="createFolder">True if we must create folders on disk, False if we only want to populate DB</param>
        internal void GenerateRemoteFolders(string path, bool createFolder)
        {
            if (createFolder)
                JalvaRia.Common.Log.LogDebug0("GenerateRemoteFolders(" + path + ", true)");

            // Each key/value pair from PathResolver is recorded with AddFolderRemote, and with
            // createFolder its value is used as the directory path on disk; existing directories
            // are left as they are.
            Dictionary<string, string> folders = PathResolver.ResolveRemotePathToLocal(_drivePath, path);
            foreach (var elem in folders)
            {
                _db.AddFolderRemote(elem.Key, elem.Value);

                if (createFolder)
                {
                    string fullPath = elem.Value;
                    if (!System.IO.Directory.Exists(fullPath))
                        System.IO.Directory.CreateDirectory(elem.Value);
                }
            }
        }

        /// <summary>
        /// Decides whether one remote file needs a download: new files are added to the DB as
        /// Download and counted, while known files are re-queued only when the remote version is
        /// newer and the checksum differs.
        /// </summary>
        private void ProcessFile(rest.VaultFile f)
        {
            if (f.deleted)
                return;

            common.FileEntity file = _db.GetFileRemote(f.parentPath, f.name, storage.DBConstants.ORIGIN_SYNC);
            if (file == null)
            {
                // With no remote-side row, a local-side row can still block the download: an
                // upload in flight or a pending remote delete takes precedence over the server
                // copy.
                common.FileEntity lfile = _db.GetFileLocal(f.parentPath, f.name, storage.DBConstants.ORIGIN_SYNC);
                if (lfile != null)
                {
                    if (lfile.Operation == (long)enums.SyncOperation.Upload)
                    {
                        if (lfile.Status == (long)enums.SyncStatus.Created || lfile.Status == (long)enums.SyncStatus.Pending || lfile.Status == (long)enums.SyncStatus.PendingDownload)
                        {
                            common.Log.LogDebug0("Upload in progress or pending: NOT Synching down...");
                            return;
                        }
                    }
                    if (lfile.Operation == (long)enums.SyncOperation.Delete)
                    {
                        common.Log.LogDebug0("Marked for remote delete : NOT Synching down...");
                        return;
                    }
                }

                // Parents are registered in the DB only; no directories are created on disk here.
                GenerateRemoteFolders(f.parentPath, false);

                file = _db.AddFileRemote(f, (long)enums.SyncOperation.Download, storage.DBConstants.ORIGIN_SYNC);
                if (file != null)
                {
                    file.Hash = f.checksum;
                    file.Local = f.name;
                    file.RemoteUpdate = f.versionCreated.ToUniversalTime();
                    _db.Update(file, new string[] { "hash", "local", "remoteupdate" }, true);
                    common.Log.LogDebug0("Marked for download " + f.name + " from " + f.parentPath);
                }
                else
                    common.Log.LogWarning("Could not mark for download " + f.name + " from " + f.parentPath);

                // Counted even when AddFileRemote failed, so a failure still moves the walk toward
                // the cap.
                ++_pendingFileCount;
                return;
            }
            else
            {
                // Files awaiting remote deletion or upload assembly, and downloads already
                // pending, keep their current state.
                if (file.Operation == (long)enums.SyncOperation.Delete || (_db.GetPendingUploadByParent(file.RowId) != null))
                    return;

                if ((file.Operation == (long)enums.SyncOperation.Download) && (file.Status == (long)enums.SyncStatus.Pending))
                    return;

                // Example: a stored RemoteUpdate older than versionCreated with an equal checksum
                // only refreshes RemoteUpdate; a null stored Hash or a different checksum queues a
                // fresh download.
                if (f.versionCreated > file.RemoteUpdate)
                {
                    if (file.Hash == null || !file.Hash.Equals(f.checksum))
                    {
                        file.RemoteUpdate = f.versionCreated;
                        file.Operation = (long)enums.SyncOperation.Download;
                        file.Status = (long)enums.SyncStatus.Pending;
                        if (!_db.Update(file, "status", "operation", "remoteupdate"))
                            common.Log.LogWarning("Could not mark for download " + f.name + " from " + f.parentPath);
                        else
                            common.Log.LogDebug0("Marked for download " + f.name + " from " + f.parentPath);

                        ++_pendingFileCount;
                    }
                    else
                    {
                        file.RemoteUpdate = f.versionCreated;
                        _db.Update(file, "remoteupdate");
                        common.Log.LogDebug0("The following file is up to date " + f.name + " from " + f.parentPath + ". Updating remote update field.");
                    }
                }
            }
        }

        /// <summary>
        /// Starts the walk at the repository root; a null root means nothing is processed.
        /// </summary>
        private rest.VaultFolder GetDelta()
        {
            rest.VaultFolder delta = _vault.GetFolder(_userUid, _repo, "/", "", "");
            if (delta == null)
                return null;

            ProcessFolder(delta);
            return delta;
        }

        /// <summary>
        /// Recurses depth-first, so child folders are applied to the DB before their parent.
        /// </summary>
        private void ProcessFolder(rest.VaultFolder folder)
        {
            if (folder == null)
                return;
            
            string remotePath = GetPath(folder.parentPath, folder.name);
            JalvaRia.Common.Log.LogDebug2("Processing folder " + remotePath + ", last modified at " + folder.versionCreated.ToShortDateString());

            if (folder.folders != null)
            {
                for (int length = folder.folders.Length, index = 0; index < length; index++)
                {
                    common.FolderEntity afolder = _db.GetFolderByRemotePath(GetPath(folder.folders[index].parentPath, folder.folders[index].name), storage.DBConstants.ORIGIN_SYNC);
                    // Children without a DB row, or whose stored RemoteUpdate is older, are
                    // fetched in full; others keep their listing entry and are not descended into.
                    if (afolder == null || afolder.RemoteUpdate < folder.folders[index].versionCreated)
                    {
                        rest.VaultFolder f = _vault.GetFolder(_userUid, _repo, GetPath(remotePath, folder.folders[index].name), "", "");
                        if (FolderInDelta(f))
                        {
                            f.Tag = folder;
                            ProcessFolder(f);
                            // The fetched child, tagged with its parent, replaces the listing
                            // entry; a child outside the delta is nulled instead.
                            folder.folders[index] = f;
                        }
                        else
                        {
                            folder.folders[index] = null;
                        }
                    }
                }
            }
            int filesLength = folder.files == null ? 0 : folder.files.Length;
            // A live folder with no files gets no directory through its files, so it is created on
            // disk here; the root is skipped.
            if (filesLength == 0 && !folder.deleted)
            {
                if (!folder.name.Equals("/"))
                {
                    // this is an empty folder - generate it
                    this.GenerateRemoteFolders(remotePath, true);
                }
            }
            else
            {
                for (int length = filesLength, index = 0; index < length; index++)
                {
                    // Deleted or renamed files are nulled, so ApplyToDB neither downloads them nor
                    // shields their DB rows from deletion marking.
                    if (!FileInDelta(folder.files[index]))
                        folder.files[index] = null;
                }
            }

            ApplyToDB(folder, folder.files);
        }

        /// <summary>
        /// False for null or deleted folders; with a stored remoteupdate, the folder counts only if
        /// that value is not after versionCreated, so equal timestamps still count.
        /// </summary>
        private bool FolderInDelta(rest.VaultFolder f)
        {
            bool inDelta = false;
            if (f != null)
            {
                inDelta = !f.deleted;
                if (inDelta)
                {
                    common.FolderEntity local = _db.GetFolderByRemotePath(storage.DataModelUtilities.GetFolderPath(f.name, f.parentPath), storage.DBConstants.ORIGIN_SYNC);
                    if (local != null && _db.FolderContainsKey(local, "remoteupdate"))
                        inDelta = local.RemoteUpdate <= f.versionCreated;
                }
            }
            return inDelta;
        }

        private bool FileInDelta(rest.VaultFile f)
        {
            bool inDelta = false;
            if (f != null)
            {
                inDelta = !f.deleted;
                if (inDelta)
                   inDelta = !FileRenamed(f);
            }
            return inDelta;
        }

        /// <summary>
        /// A file counts as renamed when the parent's DB folder holds a local file matched by name
        /// and checksum through GetMatchingRenamedFileLocal; the parent is looked up by parentPath
        /// as given.
        /// </summary>
        private bool FileRenamed(rest.VaultFile theFile)
        {
            bool isFileRenamed = false;

            common.FolderEntity theFileParentLocalFolder = _db.GetFolderByRemotePath(theFile.parentPath, storage.DBConstants.ORIGIN_SYNC);
            if (theFileParentLocalFolder != null)
            {
                common.FileEntity theLocalFileEntity = _db.GetMatchingRenamedFileLocal(theFileParentLocalFolder.RowId, theFile.name, theFile.checksum);
                if (theLocalFileEntity != null)
                    isFileRenamed = true;
            }

            return isFileRenamed;
        }

        #region IDisposable Members

        /// <summary>
        /// Holds nothing to release; the body is empty.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}

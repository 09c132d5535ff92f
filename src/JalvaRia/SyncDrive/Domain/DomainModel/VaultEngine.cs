/*
 * Base for engines that carry database rows for folders and files to a vault repository and write
 * the outcome back to the database. Subclasses supply Go and GetRemotePath. The protected Upload
 * and Rename methods each take one row, mark it in progress, call the vault, and then record
 * synced, error or pending state with the vault's version and name, refreshing Explorer's view of
 * the path along the way. File upload first hashes the file and asks the vault whether it already
 * holds that content, answering a content challenge when the vault poses one, so known content is
 * passed by token instead of being sent. Large new files go up chunked and may come back as a job,
 * recorded as a pending upload. After an upload the drive's pending-size total is lowered by the
 * recorded delta or by the file's length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public abstract class VaultEngine
    {
        protected IVaultProvider Vault;
        protected String Repository;
        protected UserAuth Auth;
        protected IDBProvider Db;
        protected ILogging Logging;
        protected IUsageCallback UsageCallback;
        /// <summary>
        /// Set by subclasses and passed as the component name to the error and information logs.
        /// </summary>
        protected string LoggingComponent { get; set; }

        public delegate void OutOfSpaceDetected(string filename);
        /// <summary>
        /// Raised only by Upload(FileEntity), when the vault reports that it has no space.
        /// </summary>
        public event OutOfSpaceDetected OnOutOfSpaceDetected;

        /// <summary>
        /// Every argument is checked and a failure throws ArgumentException. auth is taken by ref,
        /// but only its current reference is stored.
        /// </summary>
        protected VaultEngine(IVaultProvider vault, IUsageCallback callback, String repository, ref UserAuth auth, IDBProvider db, ILogging logging)
        {
            if (vault == null)
                throw new ArgumentException("vault cannot be null");
            Vault = vault;
            if (callback == null)
                throw new ArgumentException("UsageCallback cannot be null");
            UsageCallback = callback;
            if (string.IsNullOrEmpty(repository))
                throw new ArgumentException("repository name cannot be null or empty");
            Repository = repository;
            if (auth == null)
                throw new ArgumentException("auth cannot be null");
            Auth = auth;
            if (db == null)
                throw new ArgumentException("db cannot be null");
            Db = db;
            if (logging == null)
                throw new ArgumentException("logging cannot be null");
            Logging = logging;
        }

        public abstract void Go();

        // See http://msdn.microsoft.com/en-us/library/windows/desktop/bb762118(v=vs.85).aspx
        // or http://msdn.microsoft.com/en-us/library/windows/desktop/bb762119(v=vs.85).aspx
        // for more information.
        public void UpdateFileExplorer(string file, bool isFolder = false)
        {
            // An unmanaged UTF-16 copy of the path, because SHCNF_PATHW makes the shell read the
            // item pointers as wide-character paths; it is freed once the notification returns.
            var name = Marshal.StringToHGlobalUni(file);
            if (isFolder)
            {
                // A folder is reported as renamed to itself, and a file as having changed
                // attributes; both make Explorer redraw the item, and with it the status shown for
                // that item.
                Imports.SHChangeNotify(Imports.HChangeNotifyEventID.SHCNE_RENAMEFOLDER, Imports.HChangeNotifyFlags.SHCNF_PATHW, name, name);
            }
            else
            {
                Imports.SHChangeNotify(Imports.HChangeNotifyEventID.SHCNE_ATTRIBUTES, Imports.HChangeNotifyFlags.SHCNF_PATHW, name, IntPtr.Zero);
            }
            Marshal.FreeHGlobal(name);
        }

        /// <summary>
        /// Maps the parent folder's remote path to the path a file is uploaded under;
        /// SyncVaultEngine returns it unchanged.
        /// </summary>
        protected abstract String GetRemotePath(String parent);

        protected void Upload(FolderEntity folder)
        {
            try
            {
                var folderinfo = new DirectoryInfo(folder.LocalPath);

                if (folderinfo.Exists)
                {
                    // Folder structure validation
                    var lastindex = folder.RemotePath.LastIndexOf('/');
                    // A remote path without a slash cannot be split into parent and name, so the
                    // row is dropped rather than retried.
                    if (lastindex == -1)
                    {
                        Logging.LogError(LoggingComponent, @"No / found in folder.RemotePath - " + folder.RemotePath);
                        Db.RemoveFolder(folder.RowId);
                        return;
                    }

                    // A trailing slash would give an empty folder name.
                    if (lastindex == (folder.RemotePath.Length - 1))
                    {
                        Logging.LogError(LoggingComponent, @"Unexpected - Last character is / - " + folder.RemotePath);
                        Db.RemoveFolder(folder.RowId);
                        return;
                    }

                    folder.Status = DBConstants.SQLDB_STATUS_PROGRESS;
                    Db.SetFolderStatus(folder);
                    UpdateFileExplorer(folder.LocalPath, true);

                    // For example, "/a/b/photos" has its last slash at index 4, so length = 11 − 4
                    // − 1 = 6, the name is "photos" and the parent is "/a/b/", slash kept.
                    var length = folder.RemotePath.Length - lastindex - 1;
                    var foldername = folder.RemotePath.Substring(lastindex + 1, length);
                    var parentpath = folder.RemotePath.Substring(0, lastindex + 1);
                    var newFolder = Vault.CreateFolder(Auth.lcid, Repository, parentpath, foldername);

                    // A null result leaves the row in error, still in the database.
                    if (newFolder == null)
                    {
                        folder.Status = DBConstants.SQLDB_STATUS_ERROR;
                        Db.UpdateFolderStatus(folder);
                        UpdateFileExplorer(folder.LocalPath, true);
                    }
                    else
                    {
                        // Operation 0 clears the pending operation. Only the named columns are
                        // written, and the status follows through SetFolderStatus.
                        folder.Operation = 0;
                        folder.RemoteUpdate = newFolder.versionCreated;
                        Db.Update(folder, "operation", "remoteupdate");
                        folder.Status = DBConstants.SQLDB_STATUS_SYNCED;
                        Db.SetFolderStatus(folder);
                        UpdateFileExplorer(folder.LocalPath, true);
                    }
                }
                else
                {
                    // A folder gone from the drive no longer needs creating, so its row is
                    // removed.
                    Logging.LogInformation(LoggingComponent, @"The folder " + folderinfo + " has been removed, deleting from database");
                    Db.RemoveFolder(folder.RowId);
                }
            }
            catch (Exception exception)
            {
                // Any exception drops the row, so the folder is not tried again unless it is
                // recorded again.
                Logging.LogError(LoggingComponent, "Engine.Upload(DBFolder) - Exception caught: " + exception);
                if (folder != null)
                    Db.RemoveFolder(folder.RowId);
            }
        }

        /// <summary>
        /// SHA-256 of the first length bytes, as 64 lowercase hex characters.
        /// </summary>
        private string CalculateChecksum(byte[] sumIn, int length)
        {
            var checksum = "";

            var shaM = new SHA256Managed();
            var result = shaM.ComputeHash(sumIn, 0, length);

            for (var i = 0; i < result.Length; i++)
            {
                checksum += (result[i]).ToString("x2");
            }

            sumIn = null;

            return checksum;
        }

        /// <summary>
        /// Proves that the local file holds the challenged content. It reads challenge.length bytes
        /// at challenge.offset and hashes them with SHA-256. It then hashes the UTF-8 token bytes
        /// followed by that digest; a 1-byte token gives a 33-byte payload. It returns the first
        /// content token of the vault's reply, or "" when the reply has none.
        /// </summary>
        internal string HandleChallenge(ref Challenge theChallenge, string filePath)
        {
            var file = Utilities.OpenFile(filePath);
            file.Seek(theChallenge.offset, SeekOrigin.Begin);

            var data = new byte[theChallenge.length];

            // The length is cast to int, so a challenge must fit one array.
            file.Read(data, 0, (int)theChallenge.length);
            file.Close();
            file.Dispose();

            var shaM = new SHA256Managed();
            var result = shaM.ComputeHash(data, 0, (int)theChallenge.length);

            var encoder = new UTF8Encoding();
            var tokenBytes = encoder.GetBytes(theChallenge.token);

            var payload = new byte[result.Length + tokenBytes.Length];
            System.Buffer.BlockCopy(tokenBytes, 0, payload, 0, tokenBytes.Length);
            System.Buffer.BlockCopy(result, 0, payload, tokenBytes.Length, result.Length);

            var checksum = CalculateChecksum(payload, payload.Length);

            var bodyStr = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><contentChallengeResponses xmlns=\"http://dv.jalvaria.com/ns/1.0\" xmlns:a=\"http://alternate.jalvaria.com/ns/1.0\" xmlns:dvi=\"http://internal.dv.jalvaria.com/ns/1.0\"><contentChallengeResponse response=\"{0}\" token=\"{1}\"/></contentChallengeResponses>";
            // The response hash and the token fill the two attributes of the request body.
            var fullBodyStr = String.Format(bodyStr, checksum, theChallenge.token);

            Stream body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(fullBodyStr));
            var theContents = Vault.ContentChallengeResponseRequest(Auth.lcid, body);
            if (theContents.content != null)
                return theContents.content[0].token;
            return "";
        }

        /// <summary>
        /// Returns the vault's token for content with this checksum, or "" when the vault does not
        /// have it, or the query returned null, or a challenge failed; "" means the bytes must be
        /// sent.
        /// </summary>
        private string CheckForExistingFile(string filePath, string checksumFile)
        {
            var token = "";
            var contents = Vault.QueryContent(Auth.lcid, checksumFile);
            if (contents != null)
            {
                if (contents.challenge != null)
                {
                    Log.LogDebug0("Challenged...");
                    token = HandleChallenge(ref contents.challenge[0], filePath);
                    if (token.Length > 0)
                        Log.LogDebug0(@"Challenge success. Already have file data for: " + filePath);
                }
                else if (contents.content != null)
                {
                    Log.LogDebug0(@"Already have file data for: " + filePath);
                    token = contents.content[0].token;
                }
                else
                    Log.LogDebug0(@"This is a new file - upload");
            }

            return token;
        }

        // If delta is positive, its a growth delta. If negative, its a shrink delta. 
        private bool GetDelta(FileEntity file, ref long delta)
        {
            // Returns false with delta 0 when Additional1 is empty or is not a number; any
            // non-empty value is cleared in the row.
            var gotDelta = false;
            delta = 0;

            if (!String.IsNullOrEmpty(file.Additional1))
            {
                try
                {
                    delta = long.Parse(file.Additional1);
                    gotDelta = true;
                }
                catch (Exception)
                {
                }
                // Cleared even when it holds no delta (e.g. the out-of-space marker).
                file.Additional1 = "";
                Db.Update(file, "additional1");
            }
            return gotDelta;
        }

        protected void Upload(FileEntity file)
        {
            // The vault already matches, or a chunked upload of this row is still pending, so the
            // row is marked synced without sending anything.
            if (!ShouldUploadFile(file))
            {
                Db.UpdateStatus(file, DBConstants.SQLDB_STATUS_SYNCED);
                return;
            }

            // Returns before the row is marked in progress, so the row keeps its status.
            if (DomainDirector.MinifilterCommsManager.IsUsageLevelExceeded(file.Length))
            {
                JalvaRia.Common.Log.LogInformation("No space available for upload");
                return;
            }

            try
            {
                var filePath = Path.Combine(file.Parent.LocalPath, file.Local);
                Db.UpdateStatus(file, DBConstants.SQLDB_STATUS_PROGRESS);
                UpdateFileExplorer(filePath);

                var checksum = Utilities.CalculateChecksum(filePath);
                var token = CheckForExistingFile(filePath, checksum);
                FilesCollection files = null;
                var remotePath = GetRemotePath(file.Parent.RemotePath);

                var fInfo = new FileInfo(filePath);
                // A file over the vault's chunk threshold is still sent with one CreateFile when
                // the vault already knows its content, because then only the token goes.
                var isChunked = fInfo.Length > Vault.ChunkThreshold;

                if (isChunked)
                {
                    if (!String.IsNullOrEmpty(token))
                        isChunked = false;
                }

                if (!isChunked)
                {
                    Log.LogInformation("Uploading: " + filePath + " to " + remotePath);

                    files = Vault.CreateFile(Auth.lcid, Repository, file.Local, remotePath, file.Parent.LocalPath, true, "", checksum, token);

                    file.Remote = files.files[0].name;
                    file.Hash = files.files[0].checksum;
                    file.Status = DBConstants.SQLDB_STATUS_SYNCED;
                    file.RemoteUpdate = files.files[0].versionCreated;

                    // We have to check and update the remote path here if needed.
                    Db.UpdateFolderRemotePathCascade(file.Parent, files.files[0].parentPath);
                    Db.Update(file, "remote", "hash", "status", "remoteupdate");
                    Log.LogInformation("Uploaded: " + filePath + " to " + remotePath);
                }
                else
                {
                    Log.LogInformation("Uploading (chunked): " + filePath + " to " + remotePath);

                    var uploadResult = Vault.CreateFileChunked(Auth.lcid, Repository, file.Local, remotePath, file.Parent.LocalPath, true, "", checksum, new AsyncUpload(Db, file));
                    // Null from a chunked upload drops the row instead of retrying it.
                    if (uploadResult == null)
                    {
                        Log.LogInformation("_vault.CreateFileChunked returned empty collection for: " + file.Parent.LocalPath + "\\" + file.Local + " - it will be removed from the db");
                        Db.Remove(file);
                        return;
                    }

                    // Exact type checks: only a FilesCollection or a Job is handled, and any other
                    // result leaves the row in progress here.
                    if (uploadResult.GetType() == typeof(FilesCollection))
                    {
                        files = (FilesCollection)uploadResult;
                        // Exactly one entry is expected, since only files[0] is read.
                        if (files.files != null && files.files.Length != 1)
                            throw new Exception("Files collection from upload is malformed");
                        Log.LogInformation("Uploaded: " + filePath + " to " + remotePath);
                        file.Remote = files.files[0].name;
                        file.Hash = files.files[0].checksum;
                        file.Status = DBConstants.SQLDB_STATUS_SYNCED;
                        file.RemoteUpdate = files.files[0].versionCreated;

                        // We have to check and update the remote path here if needed.
                        Db.UpdateFolderRemotePathCascade(file.Parent, files.files[0].parentPath);
                        Db.Update(file, "remote", "hash", "status", "remoteupdate");
                    }
                    else if (uploadResult.GetType() == typeof(Job))
                    {
                        // The vault still has to assemble the chunks; the job uid is recorded, and
                        // the remote name is taken to be the local one until the job is done.
                        Db.AddPendingUpload(file.RowId, ((Job)uploadResult).uid);

                        file.Remote = file.Local;
                        Db.Update(file, "remote");
                        Db.UpdateStatus(file, DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY);
                    }
                }

                long delta = 0;
                // Runs after either kind of upload. A recorded delta of 300 lowers the total by
                // 300; without one, a 1000-byte file lowers it by 1000. GetDelta also clears
                // Additional1.
                DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(file.Local, (GetDelta(file, ref delta) ? -delta : -file.Length));

                // A file the Job branch left pending assembly (5) stays so until its job is done.
                if (file.Status != DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY)
                    Db.UpdateStatus(file, DBConstants.SQLDB_STATUS_SYNCED);

                if (filePath != null)
                    UpdateFileExplorer(filePath);
            }
            catch (Exception exception)
            {
                Log.LogError(@"Exception type: " + exception.GetType());
                if (exception.InnerException != null)
                    Log.LogError(@"InnerException Exception type: " + exception.InnerException.GetType());
                else
                    Log.LogError(@"NULL InnerException");

                // No space is recognised whether thrown directly or wrapped one level deep.
                if (exception.GetType() == typeof(DVVaultNoSpaceException) ||
                    (exception.InnerException != null && exception.InnerException.GetType() == typeof(DVVaultNoSpaceException)))
                {
                    // let user know repository (cloud drive) is at capacity
                    Log.LogError(@"VaultNoSpaceException detected: ", exception);
                    file.Status = DBConstants.SQLDB_STATUS_ERROR;
                    // The marker shows why the row is in error.
                    file.Additional1 = "VaultNoSpaceException";
                    Db.Update(file, "additional1", "status");
                    if (OnOutOfSpaceDetected != null)
                        OnOutOfSpaceDetected(file.Local);
                }
                else
                {
                    // Any other failure puts the row back to pending.
                    Db.UpdateStatus(file, DBConstants.SQLDB_STATUS_PENDING);
                    Log.LogInformation(@"Upload failed: " + exception);
                }
            }
        }

        /// <summary>
        /// Returns false only when the file already has a remote name under a known remote parent,
        /// and either a pending upload exists for it or the vault's checksum equals the local one.
        /// Any failure in that check returns true.
        /// </summary>
        internal bool ShouldUploadFile(FileEntity file)
        {
            if (file.Remote.Length > 0 && file.Parent.RemotePath.Length > 0)
            {
                try
                {
                    // this is safety check, to avoid uploading file twice
                    if (Db.GetPendingUploadByParent(file.RowId) != null)
                        return false;
                    var vFile = Vault.GetFileMetadata(Auth.lcid, Repository, file.Parent.RemotePath, file.Remote, false);
                    var path = Path.Combine(file.Parent.LocalPath, file.Local);
                    var checksum = Utilities.CalculateChecksum(path);
                    return vFile.checksum != checksum;
                }
                catch (Exception)
                {
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Additional1 holds the old remote path and RemotePath the new one; a row lacking either
        /// is left untouched.
        /// </summary>
        protected void Rename(FolderEntity folder)
        {
            if (folder.RemotePath.Length > 0 && folder.Additional1.Length > 0)
            {
                Log.LogInformation("Renaming " + folder.Additional1 + " to " + folder.RemotePath);
                try
                {
                    folder.Status = DBConstants.SQLDB_STATUS_PROGRESS;
                    Db.UpdateFolderStatus(folder);

                    var theFolder = Vault.RenameFolder(Auth.lcid, Repository, folder.Additional1, folder.RemotePath);

                    folder.Status = DBConstants.SQLDB_STATUS_SYNCED;
                    folder.Additional1 = "";
                    folder.Operation = 0;
                    folder.RemoteUpdate = theFolder.versionCreated;
                }
                catch (Exception)
                {
                    Log.LogDebug0("Failed to rename " + folder.Additional1 + " to " + folder.RemotePath);
                    // The rename stays recorded, and the folder is shown in error as a file is.
                    folder.Status = DBConstants.SQLDB_STATUS_ERROR;
                }
                // On failure the row keeps Additional1 and its operation, so the rename is still
                // recorded; success clears both.
                if (!Db.UpdateFromRename(folder, "status", "additional1", "operation", "remoteupdate"))
                {
                    Log.LogError("Can't update folder");
                    return;
                }
                JalvaRia.Common.Log.LogDebug0("Updated folder");
            }
        }

        /// <summary>
        /// Additional1 holds the old remote name and Remote the new one. A row missing either, or a
        /// parent not yet in the vault, is removed instead.
        /// </summary>
        protected void Rename(FileEntity file)
        {
            if (file.Parent.RemotePath.Length > 0 && file.Remote.Length > 0 && file.Additional1.Length > 0)
            {
                file.Status = DBConstants.SQLDB_STATUS_ERROR;
                try
                {
                    file.Status = DBConstants.SQLDB_STATUS_PROGRESS;
                    Db.Update(file, "status");
                    UpdateFileExplorer(Path.Combine(file.Parent.LocalPath, file.Local));
                    Log.LogInformation("Renaming " + file.Parent.RemotePath + "/" + file.Additional1 + " to " + file.Remote);

                    var remoteFile = Vault.RenameFile(Auth.lcid, Repository, file.Parent.RemotePath, file.Additional1, file.Remote);
                    file.Status = DBConstants.SQLDB_STATUS_SYNCED;
                    Log.LogInformation("Renamed " + file.Parent.RemotePath + "/" + file.Additional1 + " to " + file.Remote);
                    file.RemoteUpdate = remoteFile.versionCreated;
                }
                catch (Exception exception)
                {
                    Log.LogError("Failed to rename " + file.Parent.RemotePath + "/" + file.Additional1 + " to " + file.Remote, exception);
                    file.Status = DBConstants.SQLDB_STATUS_ERROR;
                    Db.Update(file, "status");
                    UpdateFileExplorer(Path.Combine(file.Parent.LocalPath, file.Local));
                }
                // Written after either branch. On failure, remoteupdate keeps the value the row
                // already had.
                Db.Update(file, "status", "remoteupdate");
                var filePath = Path.Combine(file.Parent.LocalPath, file.Local);
                Log.LogDebug0("Rename(DBFile): About to call UpdateFileExplorer(" + filePath + ")");
                UpdateFileExplorer(filePath);
            }
            else
            {
                Log.LogDebug0("Rename: Deleting " + file.Local + " from database, as it has not been synced with database");
                Db.Remove(file);
            }
        }
    }
}

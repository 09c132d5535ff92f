/*
 * Provides the shared upload machinery for vault engines. It decides whether a local file needs
 * sending, asks the vault whether the content already exists, checks free space, uploads the file
 * whole or in chunks, and writes the outcome back to the file's database row. Upload is the entry
 * point subclasses call. It runs ShouldUploadFile, then CheckForExistingFile (with HandleChallenge
 * when the vault asks for proof of content), then BroadcastUsage for the space check, then
 * CreateFile or CreateFileChunked. The latest usage snapshot and the time it was fetched are kept
 * in fields and reused between uploads. The constructor does not set _db or _origin, so a subclass
 * must set both before Upload runs.
 */
namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using JalvaRia.Common;
    using JalvaRia.Common.Media;
    using JalvaRia.SyncDrive.Domain.DataModel;
    using JalvaRia.SyncDrive.Domain.RESTModel;
    using System.Security.Cryptography;
    using System.Threading;
    public abstract class VaultBase
    {
        /// <summary>
        /// Win32 error codes for a sharing violation and a lock violation, matched in Upload's
        /// catch to choose the log wording.
        /// </summary>
        private const int ERROR_SHARING_VIOLATION = 32;
        private const int ERROR_LOCK_VIOLATION = 33;
        /// <summary>
        /// In seconds; BroadcastUsage multiplies it by 1000 to compare it with tick counts in
        /// milliseconds.
        /// </summary>
        private const int DefaultBroadcastFrequency = 10;

        public delegate void OutOfSpaceDetected(string filename);
        public delegate void UsageChanged(Usage usage);

        protected IDBProvider _db;
        protected IVaultProvider _vault;
        protected ILogging _logging;
        protected UserAuth _auth;
        /// <summary>
        /// Its name is passed as the repository on each metadata and file-create call.
        /// </summary>
        internal Repository _workingRepository;
        /// <summary>
        /// Selects the branch taken in GetRemotePath; subclasses assign it.
        /// </summary>
        internal long _origin;
        public abstract void UpdateFileExplorer(string file);
        private OutOfSpaceDetected _OnOutOfSpaceDetected;
        private UsageChanged _OnUsageChanged;
        /// <summary>
        /// The last usage snapshot accepted by BroadcastUsage. Upload reads its freespace for the
        /// space check, and it stays null until a fetch succeeds or a caller sets CurrentUsage.
        /// </summary>
        private Usage _CurrentUsage;
        public Usage CurrentUsage { get { return _CurrentUsage; } set { _CurrentUsage = value; } }
        /// <summary>
        /// Add and remove update the handler field without a lock. Each reads the current delegate,
        /// builds a combined or reduced copy, and publishes it with CompareExchange only if the
        /// field still holds what was read.
        /// </summary>
        public event OutOfSpaceDetected OnOutOfSpaceDetected
        {
            add
            {
                OutOfSpaceDetected oldEventHandler, eventHandler = _OnOutOfSpaceDetected;
                // If another thread changed the field in between, CompareExchange returns that
                // newer value, which differs from oldEventHandler, so the loop retries starting
                // from it.
                do
                {
                    oldEventHandler = eventHandler;
                    OutOfSpaceDetected newEventHandler = (OutOfSpaceDetected)Delegate.Combine(oldEventHandler, value);
                    eventHandler = Interlocked.CompareExchange<OutOfSpaceDetected>(ref _OnOutOfSpaceDetected, newEventHandler, oldEventHandler);
                } while (eventHandler != oldEventHandler);
            }
            remove
            {
                OutOfSpaceDetected oldEventHandler, eventHandler = _OnOutOfSpaceDetected;
                do
                {
                    oldEventHandler = eventHandler;
                    OutOfSpaceDetected newEventHandler = (OutOfSpaceDetected)Delegate.Remove(oldEventHandler, value);
                    eventHandler = Interlocked.CompareExchange<OutOfSpaceDetected>(ref _OnOutOfSpaceDetected, newEventHandler, oldEventHandler);
                } while (eventHandler != oldEventHandler);
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap loop as OnOutOfSpaceDetected, here for usage-change
        /// handlers.
        /// </summary>
        public event UsageChanged OnUsageChanged
        {
            add
            {
                UsageChanged oldEventHandler, eventHandler = _OnUsageChanged;
                do
                {
                    oldEventHandler = eventHandler;
                    UsageChanged newEventHandler = (UsageChanged)Delegate.Combine(oldEventHandler, value);
                    eventHandler = Interlocked.CompareExchange<UsageChanged>(ref _OnUsageChanged, newEventHandler, oldEventHandler);
                } while (eventHandler != oldEventHandler);
            }
            remove
            {
                UsageChanged oldEventHandler, eventHandler = _OnUsageChanged;
                do
                {
                    oldEventHandler = eventHandler;
                    UsageChanged newEventHandler = (UsageChanged)Delegate.Remove(oldEventHandler, value);
                    eventHandler = Interlocked.CompareExchange<UsageChanged>(ref _OnUsageChanged, newEventHandler, oldEventHandler);
                } while (eventHandler != oldEventHandler);
            }
        }
        /// <summary>
        /// How often between broadcasting the current vault status
        /// </summary>
        public int BroadcastFrequency { get; set; }
        /// <summary>
        /// last time
        /// </summary>
        protected long _lastBroadcast = 0;

        public VaultBase(
            IVaultProvider vault,
            UserAuth auth,
            Repository repo,
            ILogging logging)
        {
            _vault = vault;
            _auth = auth;
            _workingRepository = repo;
            _logging = logging;
            BroadcastFrequency = VaultBase.DefaultBroadcastFrequency;
        }
        /// <summary>
        /// Pushes the snapshot to the minifilter comms manager, tells it local usage changed, and
        /// only then raises OnUsageChanged for subscribers.
        /// </summary>
        protected void HandleUsageChanged(Usage usage)
        {
            _logging.LogDebug1("Entering uploader_OnUsageChanged");
            DomainDirector.MinifilterCommsManager.Usage = usage;
            DomainDirector.MinifilterCommsManager.LocalUsageChanged();
            if (_OnUsageChanged != null)
            {
                _OnUsageChanged(usage);
            }
            _logging.LogDebug1("Leaving uploader_OnUsageChanged");
        }
        protected void BroadcastUsage(bool force)
        {
            // With the default frequency of 10, the vault is asked again only when more than 10000
            // ms of tick count have passed since the last stamp. Passing force skips the wait.
            if (force || ((Environment.TickCount - _lastBroadcast) > (BroadcastFrequency*1000)))
            {
                // The time is stamped before the fetch, so a failed fetch also waits a full
                // interval before the next try.
                _lastBroadcast = Environment.TickCount;
                
                _logging.LogDebug2("Fetching usage details");
                try
                {
                    _logging.LogDebug0("_auth.lcid: " + (_auth.lcid != null ? "<set>" : "<null>"));
                    if (_vault != null)
                    {
                        Usage usage = _vault.GetUsage(_auth.lcid, false);
                        if (usage != null)
                        {
                            // A fetched snapshot replaces the stored one only when there is none
                            // yet or when allowed or total differs. Otherwise the older snapshot
                            // and all its fields are kept and no event fires.
                            if (_CurrentUsage == null ||
                                (usage.allowed != _CurrentUsage.allowed) ||
                                usage.total != _CurrentUsage.total)
                            {
                                this._CurrentUsage = usage;
                                HandleUsageChanged(_CurrentUsage);
                            }
                            // Returns on any non-null usage. A null vault or a null usage falls
                            // through to the error log below.
                            return;
                        }
                    }
                    _logging.LogError("Failed to fetch usage details...");
                }
                catch (Exception e)
                {
                    _logging.LogError("Failed to fetch usage details: ", e);
                }
            }
        }

        /// <summary>
        /// Returns false only when the file has a remote name and its folder a remote path, and
        /// either an upload is pending for its row or the remote checksum equals the local one. A
        /// file never uploaded, a changed file, and any exception inside the try all give true.
        /// </summary>
        protected bool ShouldUploadFile(FileEntity file)
        {
            if (file.Remote.Length > 0 && file.Parent.RemotePath.Length > 0)
            {
                try
                {
                    // A pending-upload entry for this row stops the file from being sent again.
                    if (_db.GetPendingUploadByParent(file.RowId) != null)
                    {
                        return false;
                    }
                    var metadata = this._vault.GetFileMetadata(_auth.lcid, _workingRepository.name, file.Parent.RemotePath,
                        file.Remote, false);
                    string filename = Path.Combine(file.Parent.LocalPath, file.Local);
                    return metadata.checksum != Utilities.CalculateChecksum(filename);
                }
                catch (Exception)
                {
                    return true;
                }
            }
            return true;
        }
        /// <summary>
        /// Only an empty path is rewritten; any other value is returned as given. In the empty
        /// case, the sync origin finds no colon and yields "", the backup and music origins yield
        /// "/" from "/" + "", and any other origin yields "".
        /// </summary>
        protected string GetRemotePath(string parent)
        {
            string local = parent;
            if (local.Length == 0)
            {
                switch (_origin)
                {
                    case DBConstants.ORIGIN_SYNC:
                        int i = local.IndexOf(':');
                        if (i > 0)
                        {
                            local = local.Substring(++i);
                        }
                        local = local.Replace("\\", "/");
                        break;
                    case DBConstants.ORIGIN_BACKUP:
                    case DBConstants.ORIGIN_MEDIA_MUSIC:
                        local = "/" + local.Replace(':', '\\');
                        break;
                }
                local = local.Replace("\\", "/");
            }
            return local;
        }
        /// <summary>
        /// Computes SHA-256 over the first length bytes, written as two lower-case hex digits per
        /// byte, so byte 0x0A adds "0a" and a result has 64 characters. The finally block catches
        /// nothing, so a hashing error reaches the caller.
        /// </summary>
        protected string CalculateChecksum(byte[] sumIn, int length)
        {
            string sum = "";
            try
            {
                using(SHA256 mySHA256 = new SHA256Managed())
                {
                    byte[] hashValue = mySHA256.ComputeHash(sumIn, 0, length);
                    for (int i = 0; i < hashValue.Length; ++i)
                    {
                        sum += hashValue[i].ToString("x2");
                    }
                }
            }
            finally
            {
                sumIn = null;
            }
            return sum;
        }
        /// <summary>
        /// Answers a content challenge. It hashes the requested byte range of the local file with
        /// SHA-256, then hashes the UTF-8 token bytes followed by that range hash, and sends the
        /// hex result with the token to the vault. It returns the token of the first content entry
        /// in the vault's reply, or "" when the reply carries none, which the caller reads as a
        /// failed challenge.
        /// </summary>
        protected string HandleChallenge(ref Challenge theChallenge, string filePath)
        {
            Stream challengeFileStream = Utilities.OpenFile(filePath);
            challengeFileStream.Seek(theChallenge.offset, SeekOrigin.Begin);
            byte[] bytes = new byte[theChallenge.length];
            challengeFileStream.Read(bytes, 0, (int)theChallenge.length);
            challengeFileStream.Close();
            challengeFileStream.Dispose();
            SHA256 sha256 = new SHA256Managed();
            byte[] rangeHash = sha256.ComputeHash(bytes, 0, (int)theChallenge.length);
            UTF8Encoding utf8 = new UTF8Encoding();
            byte[] tok = utf8.GetBytes(theChallenge.token);
            // Token bytes come first, then the 32-byte range hash, so a 3-byte token gives a
            // 35-byte buffer.
            byte[] shaToken = new byte[rangeHash.Length + tok.Length];
            Buffer.BlockCopy(tok, 0, shaToken, 0, tok.Length);
            Buffer.BlockCopy(rangeHash, 0, shaToken, tok.Length, rangeHash.Length);
            string response = CalculateChecksum(shaToken, shaToken.Length);
            string responseTemplate = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><contentChallengeResponses xmlns=\"http://dv.jalvaria.com/ns/1.0\" xmlns:a=\"http://alternate.jalvaria.com/ns/1.0\" xmlns:dvi=\"http://internal.dv.jalvaria.com/ns/1.0\"><contentChallengeResponse response=\"{0}\" token=\"{1}\"/></contentChallengeResponses>";
            string responseObject = String.Format(responseTemplate, response, theChallenge.token);
            Stream responseObjectStream = new MemoryStream(Encoding.UTF8.GetBytes(responseObject));
            Contents ret = _vault.ContentChallengeResponseRequest(_auth.lcid, responseObjectStream);
            if (ret.content != null)
                return ret.content[0].token;
            return "";
        }
        /// <summary>
        /// Asks the vault whether content with the file's checksum already exists. It returns a
        /// non-empty token when it does, either straight from the reply or after a passed
        /// challenge. A null reply, a failed challenge, and a reply with neither challenge nor
        /// content all give "", meaning the data must be uploaded. Only the first challenge or
        /// content entry is used.
        /// </summary>
        protected string CheckForExistingFile(string filePath, string checksumFile)
        {
            string checksum = "";
            Contents queryContents = _vault.QueryContent(_auth.lcid, checksumFile);
            if (queryContents != null)
            {
                if (queryContents.challenge != null)
                {
                    _logging.LogDebug0("Challenged...");
                    checksum = HandleChallenge(ref queryContents.challenge[0], filePath);
                    if (checksum.Length > 0)
                    {
                        _logging.LogDebug0("Challenge success. Already have file data for " + filePath);
                    }
                    else
                    {
                        _logging.LogDebug0("Challenge failed. Need to upload file " + filePath);
                    }
                }
                else if (queryContents.content != null)
                {
                    _logging.LogDebug0("Already have file data for " + filePath);
                    checksum = queryContents.content[0].token;
                }
                else
                {
                    _logging.LogDebug0("This is a new file: Upload!");
                }
            }
            return checksum;
        }
        /// <summary>
        /// Uploads one file and records the result on its row. Files that need no upload are marked
        /// synced, and files over the usage level return with the row untouched. Otherwise the row
        /// goes to in-progress, the vault is asked whether it already holds the content, and the
        /// file is sent whole or chunked. Failures inside the try are handled by the catch below
        /// rather than thrown to the caller.
        /// </summary>
        protected void Upload(FileEntity file, ref FileInfo infoLocal)
        {
            if (!ShouldUploadFile(file))
            {
                // A row with a pending upload also lands here from ShouldUploadFile, so it is
                // marked synced as well.
                _db.UpdateStatus(file, DBConstants.SQLDB_STATUS_SYNCED);
                return;
            }
            if (DomainDirector.MinifilterCommsManager.IsUsageLevelExceeded(file.Length))
            {
                // No status is written, so the file keeps whatever status it had.
                return;
            }
            try
            {
                string filepathLocal = Path.Combine(file.Parent.LocalPath, file.Local);
                // The in-progress status is saved and the explorer hook called before any checksum
                // or network work.
                _db.UpdateStatus(file, DBConstants.SQLDB_STATUS_PROGRESS);
                UpdateFileExplorer(filepathLocal);
                string checksumFile = Utilities.CalculateChecksum(filepathLocal);
                string checksumChallenge = CheckForExistingFile(filepathLocal, checksumFile);

                FilesCollection filesCollection = null;
                string remotePath = GetRemotePath(file.Parent.RemotePath);
                // A token from CheckForExistingFile turns chunking off, so only files over the
                // vault's chunk threshold with no token are chunked. With a 10 MB threshold, a 50
                // MB new file is chunked, while a 50 MB file the vault already holds goes through
                // CreateFile with its token.
                bool useChunking = infoLocal.Length > _vault.ChunkThreshold && string.IsNullOrEmpty(checksumChallenge);
                //If we didnt match a local file lets see if the file is really big and perform a check for sufficient space on the server
                if (String.IsNullOrEmpty(checksumChallenge))
                {
                    BroadcastUsage(false);
                    // The possibly refreshed snapshot is compared with the file size; with no
                    // snapshot yet, the check is skipped. The no-space exception thrown here is
                    // caught below and marks the row as an error.
                    if (CurrentUsage != null && (infoLocal.Length > CurrentUsage.freespace))
                    {
                        throw new DVVaultNoSpaceException();
                    }
                }
                if (!useChunking)
                {
                    _logging.LogInformation("Uploading: " + filepathLocal + " to " + remotePath);
                    filesCollection = _vault.CreateFile(_auth.lcid, _workingRepository.name, file.Local, remotePath, file.Parent.LocalPath,
                                                        true, "", checksumFile, checksumChallenge);
                    file.Remote = filesCollection.files[0].name;
                    file.Hash = filesCollection.files[0].checksum;
                    file.Status = DBConstants.SQLDB_STATUS_SYNCED;
                    file.Error = 0;
                    file.RemoteUpdate = filesCollection.files[0].versionCreated;
                    _db.UpdateFolderRemotePathCascade(file.Parent, filesCollection.files[0].parentPath);
                    _db.Update(file, new string[] { "remote", "hash", "status", "error", "remoteupdate" });
                    _logging.LogInformation("Uploaded: " + filepathLocal + " to " + remotePath);
                }
                else
                {
                    _logging.LogInformation("Uploading (chunked): " + filepathLocal + " to " + remotePath);

                    object uploadResult = _vault.CreateFileChunked(_auth.lcid, _workingRepository.name, file.Local, remotePath,
                                                        file.Parent.LocalPath, true, "", checksumFile,
                                                        new AsyncUpload(_db, file));
                    // A null result deletes the file's row and returns without writing any status.
                    if (uploadResult == null)
                    {
                        _logging.LogInformation("_vault.CreateFileChunked returned empty collection for " + file.Parent.LocalPath + "\\" + file.Local + " - it will be removed from the db");
                        this._db.Remove(file);
                        return;
                    }

                    if (uploadResult.GetType() == typeof (FilesCollection))
                    {
                        filesCollection = (FilesCollection) uploadResult;

                        // A non-null files array must hold exactly one entry; otherwise the
                        // exception sends the upload to the catch below.
                        if (filesCollection.files != null && filesCollection.files.Length != 1)
                             throw new Exception("Files collection from upload is malformed");
                              
                        _logging.LogInformation("Uploaded: " + filepathLocal + " to " + remotePath);
                       
                        file.Remote = filesCollection.files[0].name;
                        file.Hash = filesCollection.files[0].checksum;
                        file.Status = DBConstants.SQLDB_STATUS_SYNCED;
                        file.Error = 0;
                        file.RemoteUpdate = filesCollection.files[0].versionCreated;
                        _db.UpdateFolderRemotePathCascade(file.Parent, filesCollection.files[0].parentPath);
                        _db.Update(file, new[] {"remote", "hash", "status", "error", "remoteupdate"});
                    }
                    else if (uploadResult.GetType() == typeof (Job))
                    {
                        // A Job result stores the job uid against the row and sets the status to
                        // pending assembly instead of synced.
                        Job job = (Job) uploadResult;
                        _db.AddPendingUpload(file.RowId, job.uid);
                        file.Remote = file.Local;
                        file.Status = DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY;
                        file.Error = 0;
                        _db.Update(file, new[] { "remote", "status", "error" });

                    }
                }


                // A file the Job branch left pending assembly (5) stays so until its job is done.
                if (file.Status != DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY)
                {
                    // Every other path ends here as synced with error 0, including a chunked
                    // result of neither type.
                    file.Status = DBConstants.SQLDB_STATUS_SYNCED;
                    file.Error = 0;
                    _db.Update(file, new[] {"status", "error"});
                }
                if (filepathLocal != null)
                {
                    // The explorer hook is called again after the final status is saved.
                    UpdateFileExplorer(filepathLocal);
                }
            }
            catch (Exception e)
            {
                _logging.LogError("exception type = " + e.GetType().ToString());
                if (e.InnerException != null)
                {
                    _logging.LogError("InnerException exception type = " + e.InnerException.GetType().ToString());
                }
                else
                {
                    _logging.LogError("NULL InnerException");
                }
                // The no-space case is matched on the exception itself or on its direct inner
                // exception; deeper nesting is not checked. The row becomes an error with error -1
                // and the tag in Additional1, and OutOfSpaceDetected subscribers receive the
                // file's local name.
                if (e.GetType() == typeof (DVVaultNoSpaceException) ||
                    (e.InnerException != null && e.InnerException.GetType() == typeof (DVVaultNoSpaceException)) 
                    )
                {
                    _logging.LogError("VaultNoSpaceException detected", e);
                    file.Status = DBConstants.SQLDB_STATUS_ERROR;
                    file.Additional1 = "VaultNoSpaceException";
                    file.Error = -1;
                    _db.Update(file, new string[] {"additional1", "status", "error"});

                    if (_OnOutOfSpaceDetected != null)
                    {
                        _OnOutOfSpaceDetected(file.Local);
                    }
                }
                else if (e is DVInternalServerErrorException)
                {
                    // The logged path joins folder and name with a backslash only when the folder
                    // lacks a trailing one. "C:\Music" and "a.mp3" give "C:\Music\a.mp3", while
                    // "C:\" gives "C:\a.mp3".
                    Log.LogError("Upload of '" + file.Parent.LocalPath + (file.Parent.LocalPath.EndsWith(@"\") ? "" : @"\") + file.Local + "' failed due to an INTERNAL SERVER ERROR: " + e);
                    // Server errors and gone or not-found replies drop the row's queued IO entries
                    // for its operation and return the file to pending with error -1.
                    _db.RemoveIOs(file.RowId, file.Operation);
                    file.Status = DBConstants.SQLDB_STATUS_PENDING;
                    file.Error = -1;
                    _db.Update(file, new string[] {"status", "error"});
                }
                else if (e is DVResourceNotFoundException || e is DVResourceGoneException)
                {
                    Log.LogError("Upload of '" + file.Parent.LocalPath + (file.Parent.LocalPath.EndsWith(@"\") ? "" : @"\") + file.Local + "' failed since the file is reported as GONE/NOT FOUND: " + e);
                    _db.RemoveIOs(file.RowId, file.Operation);
                    file.Status = DBConstants.SQLDB_STATUS_PENDING;
                    file.Error = -1;
                    _db.Update(file, new string[] { "status", "error" });
                }
                else
                {
                    // Any other exception also returns the file to pending with error -1; only the
                    // log message differs.
                    file.Status = DBConstants.SQLDB_STATUS_PENDING;
                    file.Error = -1;
                    _db.Update(file, new string[] { "status", "error" });

                    // The thread's last Win32 error code picks the wording: 32 for a sharing
                    // violation, 33 for a lock violation, and any other value for a plain failure.
                    int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    
                    switch (err)
                    {
                        case ERROR_SHARING_VIOLATION:
                            Log.LogError("Upload of '" + file.Parent.LocalPath + (file.Parent.LocalPath.EndsWith(@"\") ? "" : @"\") + file.Local + "' failed since the file is in use: " + e);
                            break;

                        case ERROR_LOCK_VIOLATION:
                            Log.LogError("Upload of '" + file.Parent.LocalPath + (file.Parent.LocalPath.EndsWith(@"\") ? "" : @"\") + file.Local + "' failed since part of the file is in use: " + e);
                            break;

                        default:
                            Log.LogError("Upload of '" + file.Parent.LocalPath + (file.Parent.LocalPath.EndsWith(@"\") ? "" : @"\") + file.Local + "' failed: " + e);
                            break;
                    }
                }
            }
        }
    }
}

/*
 * Finds backed-up files that were deleted from the vault and sets them back to pending so they are
 * backed up again. Go runs only when the database holds synced backup rows. It reads the
 * repository named after the machine and scans files only when that repository's lastModified has
 * moved past the value last seen. The last-seen timestamp is static, so it is shared by all
 * instances in the process.
 */
namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    using System;

    using JalvaRia.Common;
    using JalvaRia.SyncDrive.Domain.DataModel;
    using JalvaRia.SyncDrive.Domain.RESTModel;
    using System.Collections.Generic;

    public class BackupDelta
    {
        private static DateTime LastModified = DateTime.MinValue;

        private IDBProvider _db;
        private IVaultProvider _vault;
        private UserAuth _auth;
        private ILogging _logging;

        private string repoName;

        public BackupDelta(IDBProvider db, IVaultProvider vault, UserAuth auth, ILogging logging)
        {
            _db = db;
            _vault = vault;
            _auth = auth;
            _logging = logging;
            _logging.LogDebug0("Backup", "BackupDelta.BackupDelta()");
        }

        public bool Go()
        {
            bool IsDelta = false;
            if(BackupDataAvailable())
            {
                try
                {
                    Repository repository = _vault.GetRepository(_auth.lcid, Environment.MachineName);
                    if (repository.lastModified > LastModified)
                    {
                        repoName = repository.name;
                        IsDelta = ProcessDatabase();
                    }
                    // This is recorded even when no scan ran. An exception above skips this line,
                    // so the same timestamp is tried again on the next call.
                    LastModified = repository.lastModified;
                }
                catch (Exception e)
                {
                    _logging.LogError("Backup", e);
                }
            }
            return IsDelta;
        }

        internal bool BackupDataAvailable()
        {
            return _db.GetFileCount(DBConstants.SQLDB_STATUS_SYNCED, DBConstants.ORIGIN_BACKUP) > 0 ||
                _db.GetFolderCount(DBConstants.SQLDB_STATUS_SYNCED, DBConstants.ORIGIN_BACKUP) > 0;
        }

        internal bool ProcessDatabase()
        {
            bool result = false;
            List<FileEntity> items = _db.GetFiles(DBConstants.SQLDB_STATUS_SYNCED, DBConstants.ORIGIN_BACKUP);
            foreach(FileEntity fileEntity in items)
            {
                // The ternary calls Process for every file and never stops at the first true. The
                // result is true if any file was reset.
                result = Process(fileEntity) ? true : result;
            }
            return result;
        }

        internal bool Process(FileEntity fileEntity)
        {
            // Starts as true, so a file whose metadata call throws is treated as deleted and set
            // back to pending.
            bool deleted = true;
            try
            {
                VaultFile vaultFileEntity = _vault.GetFileMetadata(_auth.lcid, repoName, fileEntity.Parent.RemotePath, fileEntity.Remote, true);
                deleted = vaultFileEntity.deleted;
            }
            catch (Exception) { }

            if(deleted)
            {
                _db.UpdateStatus(fileEntity, DBConstants.SQLDB_STATUS_PENDING);
            }
            return deleted;
        }
    }
}

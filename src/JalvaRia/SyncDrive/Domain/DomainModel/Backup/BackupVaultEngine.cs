/*
 * Runs one backup pass against the vault for rows tied to the Windows device. Go first handles
 * rows that only need a remote rename, then uploads rows waiting for upload. Both phases read
 * their work from the database through Db, filtered by the waiting status, an operation code and
 * the Windows device id. Each row is handed to the base class's Rename or Upload overloads.
 */
namespace JalvaRia.SyncDrive.Domain.DomainModel.Backup
{
    using System.Collections.Generic;
    using JalvaRia.Common;
    using JalvaRia.SyncDrive.Domain.DataModel;
    using JalvaRia.SyncDrive.Domain.RESTModel;

    public class BackupVaultEngine : VaultEngine
    {
        public BackupVaultEngine(IVaultProvider vault, IUsageCallback callback, string repository, ref UserAuth auth, IDBProvider db, ILogging logging)
            : base(vault, callback, repository, ref auth, db, logging)
        {
            Logging.LogDebug0("BUVEngine", "BackupVaultEngine.BackupVaultEngine");
            LoggingComponent = "BUVEngine";
        }

        public override void Go()
        {
            Logging.LogDebug0("BUVEngine", "BackupVaultEngine.Go");
            Rename();
            Upload();
        }

        protected override string GetRemotePath(string parent)
        {
            // The folder rows already hold the remote path, e.g. "/C/Docs/A" for "C:\Docs\A".
            return parent;
        }

        private FileEntity GetNextFile(long status, long operation) 
        {
            return Db.GetNextFile(status, operation, SyncDriveConstants.DEVICE_ID_WINDOWS);
        }

        private FolderEntity GetNextFolder(long status, long operation)
        {
            return Db.GetNextFolder(status, operation, SyncDriveConstants.DEVICE_ID_WINDOWS, 0);
        }

        internal void Rename()
        {
            // The database is asked again after every row, and the loop ends only when GetNextFile
            // returns null. Each Rename call must therefore move its row out of the waiting
            // rename-only state, or the same row would come back again and again.
            for(FileEntity file = GetNextFile(SyncDriveConstants.STATUS_BACKUP_WAITING, SyncDriveConstants.OPERATION_BACKUP_RENAMEONLY); file != null; file = GetNextFile(SyncDriveConstants.STATUS_BACKUP_WAITING, SyncDriveConstants.OPERATION_BACKUP_RENAMEONLY))
                Rename(file);

            // Folders are renamed only after every waiting file, with the same requery rule as the
            // file loop above.
            for(FolderEntity folder = GetNextFolder(SyncDriveConstants.STATUS_BACKUP_WAITING, SyncDriveConstants.OPERATION_BACKUP_RENAMEONLY); folder != null; folder = GetNextFolder(SyncDriveConstants.STATUS_BACKUP_WAITING, SyncDriveConstants.OPERATION_BACKUP_RENAMEONLY))
                Rename(folder);
        }

        internal void Upload()
        {
            // The storage-limit check is re-read before every item, so uploading stops as soon as
            // the callback reports the vault full; remaining rows stay pending. Each file is tried
            // once per pass, since a failed upload leaves its row pending.
            List<FileEntity> files = new List<FileEntity>();
            // Files are read once into a list, so rows that become waiting while this loop runs
            // wait for the next pass. Folders below are instead fetched one at a time.
            Db.GetFilesForProcessing(ref files, SyncDriveConstants.STATUS_BACKUP_WAITING, SyncDriveConstants.OPERATION_BACKUP_UPLOAD, SyncDriveConstants.DEVICE_ID_WINDOWS);
            for (int i = 0; i < files.Count && !UsageCallback.IsVaultStorageLimitReached; i++)
                Upload(files[i]);

            for(FolderEntity folder = GetNextFolder(SyncDriveConstants.STATUS_BACKUP_WAITING, SyncDriveConstants.OPERATION_BACKUP_UPLOAD); folder != null && !UsageCallback.IsVaultStorageLimitReached; folder = GetNextFolder(SyncDriveConstants.STATUS_BACKUP_WAITING, SyncDriveConstants.OPERATION_BACKUP_UPLOAD))
                Upload(folder);
        }
    }
}

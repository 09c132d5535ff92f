using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Codes of the backup rows written from this (Windows) device.
    /// </summary>
    public static class SyncDriveConstants
    {
        public const long DEVICE_ID_WINDOWS = DBConstants.ORIGIN_BACKUP;
        public const long OPERATION_BACKUP_UPLOAD = DBConstants.SQLDB_OPERATION_UPLOAD;
        public const long OPERATION_BACKUP_RENAMEONLY = DBConstants.SQLDB_OPERATION_RENAME_REMOTE;
        public const long STATUS_BACKUP_WAITING = DBConstants.SQLDB_STATUS_PENDING;
    }
}

using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// The drive's root status as the tray shows it (DBConstants SQLDB_STATUS_* values).
    /// </summary>
    public enum DriveStatus : long
    {
        Unknown = DBConstants.SQLDB_STATUS_NONE,
        UpToDate = DBConstants.SQLDB_STATUS_SYNCED
    }
}

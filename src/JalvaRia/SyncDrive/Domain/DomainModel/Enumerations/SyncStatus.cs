using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel.Enumerations
{
    /// <summary>
    /// The states of a sync row whose operation is not finished (DBConstants SQLDB_STATUS_* values).
    /// </summary>
    public enum SyncStatus : long
    {
        Pending = DBConstants.SQLDB_STATUS_PENDING,
        Created = DBConstants.SQLDB_STATUS_PROGRESS,
        PendingDownload = DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY
    }
}

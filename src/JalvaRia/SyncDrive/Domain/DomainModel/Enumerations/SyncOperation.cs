using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel.Enumerations
{
    /// <summary>
    /// The operation a sync row waits for (DBConstants SQLDB_OPERATION_* values).
    /// </summary>
    public enum SyncOperation : long
    {
        Upload = DBConstants.SQLDB_OPERATION_UPLOAD,
        Download = DBConstants.SQLDB_OPERATION_DOWNLOAD,
        Delete = DBConstants.SQLDB_OPERATION_DELETE_REMOTE,
        DeleteLocal = DBConstants.SQLDB_OPERATION_DELETE_LOCAL
    }
}

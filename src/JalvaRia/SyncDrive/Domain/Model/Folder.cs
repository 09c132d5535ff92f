using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.Model
{
    /// <summary>
    /// Operation and status codes of the folder rows (DBConstants values).
    /// </summary>
    public class Folder
    {
        public enum OperationCode : long
        {
            None = 0,
            Upload = DBConstants.SQLDB_OPERATION_UPLOAD,
            DeleteRemote = DBConstants.SQLDB_OPERATION_DELETE_REMOTE,
            DeleteLocal = DBConstants.SQLDB_OPERATION_DELETE_LOCAL,
            RenameRemote = DBConstants.SQLDB_OPERATION_RENAME_REMOTE
        }

        public enum StatusCode : long
        {
            Error = DBConstants.SQLDB_STATUS_ERROR,
            Unknown = DBConstants.SQLDB_STATUS_NONE,
            Pending = DBConstants.SQLDB_STATUS_PENDING,
            InProgress = DBConstants.SQLDB_STATUS_PROGRESS,
            Synced = DBConstants.SQLDB_STATUS_SYNCED,
            PendingAssembly = DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY
        }
    }
}

using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel
{
    /// <summary>
    /// Operation and status codes of the file rows (DBConstants values).
    /// </summary>
    public class File
    {
        public enum OperationCode : long
        {
            Upload = DBConstants.SQLDB_OPERATION_UPLOAD,
            Download = DBConstants.SQLDB_OPERATION_DOWNLOAD,
            DeleteRemote = DBConstants.SQLDB_OPERATION_DELETE_REMOTE,
            DeleteLocal = DBConstants.SQLDB_OPERATION_DELETE_LOCAL,
            RenameRemote = DBConstants.SQLDB_OPERATION_RENAME_REMOTE,
            TempFile = DBConstants.SQLDB_OPERATION_PROCESS_TEMP_FILE
        }

        public enum StatusCode : long
        {
            Error = DBConstants.SQLDB_STATUS_ERROR,
            Pending = DBConstants.SQLDB_STATUS_PENDING,
            InProgress = DBConstants.SQLDB_STATUS_PROGRESS,
            Synced = DBConstants.SQLDB_STATUS_SYNCED,
            PendingAssembly = DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY
        }
    }
}

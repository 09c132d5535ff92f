using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// The operations of a backup todo row.
    /// </summary>
    public static class TodoOperation
    {
        public const long ADD_DELETED_FLAG_ON_WATCHER = EntityConstants.SQLDB_OPERATION_BACKUP_TODO;
        public const long REMOVE_DELETED_FLAG_ON_WATCHER = EntityConstants.SQLDB_OPERATION_REMOVE_BACKUP_TODO;
    }
}

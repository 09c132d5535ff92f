/*
 * Repeats the backup operation codes 10 and 11 also defined in DBConstants.
 */
namespace JalvaRia.SyncDrive.Domain.DataModel
{
    public class EntityConstants
    {
        public const long SQLDB_OPERATION_BACKUP_TODO = 10;
        public const long SQLDB_OPERATION_REMOVE_BACKUP_TODO = 11;
    }
}

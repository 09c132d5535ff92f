using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Origins of the user's files: SENT are the files the user sends up for backup.
    /// </summary>
    public static class EUserFileEntityType
    {
        public const long SENT = DBConstants.ORIGIN_BACKUP;
    }
}

using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.Model
{
    /// <summary>
    /// Where a folder row comes from (DBConstants ORIGIN_* values).
    /// </summary>
    public enum FolderOrigin : long
    {
        Local = DBConstants.ORIGIN_SYNC,
        Vault = DBConstants.ORIGIN_BACKUP,
        UploadBackup = DBConstants.ORIGIN_BACKUP,
        AwaitingProcessing = DBConstants.ORIGIN_AWAITING_PROCESSING,
        UploadTrack = DBConstants.ORIGIN_MEDIA_MUSIC
    }
}

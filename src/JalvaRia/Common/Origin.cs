using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.Common
{
    /// <summary>
    /// Where a database row comes from (DBConstants ORIGIN_* values).
    /// </summary>
    public enum Origin : long
    {
        Sync = DBConstants.ORIGIN_SYNC,
        Backup = DBConstants.ORIGIN_BACKUP,
        UploadBackup = DBConstants.ORIGIN_BACKUP,
        ImportPhotoVideo = DBConstants.ORIGIN_SYNC_NO_UPLOAD,
        UploadTrack = DBConstants.ORIGIN_MEDIA_MUSIC
    }
}

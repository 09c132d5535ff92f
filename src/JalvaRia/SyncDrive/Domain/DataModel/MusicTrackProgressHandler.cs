/*
 * Callback reporting music track progress as uploaded and total counts, plus bytes.
 */
namespace JalvaRia.SyncDrive.Domain.DataModel
{
    public delegate void MusicTrackProgressHandler(long uploaded, long total, long uploadedBytes, long totalBytes);    
}

/*
 * Runs one batch upload of pending music files, capped by a byte budget given at construction.
 * Each pending file is uploaded through the base class. The size of each file handled without an
 * exception is added to a running total, and once the total passes the cap the batch stops. A file
 * whose upload throws is logged and skipped, and the loop moves on.
 */
namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    using JalvaRia.SyncDrive.Domain.DataModel;
    using System.Collections.Generic;
    using System.IO;
    using JalvaRia.SyncDrive.Domain.RESTModel;
    using JalvaRia.Common.Media;
    using JalvaRia.Common;
    public class MediaVaultEngine : VaultBase
    {
        private long _maximumBytes;

        public MediaVaultEngine(IDBProvider db, IVaultProvider vault, UserAuth auth, Repository repo, long maximumBytes, ILogging logging)
            :base(vault, auth, repo, logging)
        {
            _db = db;
            _maximumBytes = maximumBytes;
            _origin = DBConstants.ORIGIN_MEDIA_MUSIC;
        }
        public override void UpdateFileExplorer(string file)
        {
        }
        public void Go()
        {
            // Takes the pending (status 1) files of the music origin (10).
            List<FileEntity> collection = _db.GetFiles(DBConstants.SQLDB_STATUS_PENDING, DBConstants.ORIGIN_MEDIA_MUSIC);
            long bytes = 0;
            foreach(FileEntity file in collection)
            {
                try
                {
                    FileInfo infoLocal = new FileInfo(Path.Combine(file.Parent.LocalPath, file.Local));
                    file.Parent.Status = DBConstants.SQLDB_STATUS_SYNCED;
                    Upload(file, ref infoLocal);
                    bytes += infoLocal.Length;
                    // The check runs after the upload, so the file that crosses the cap is still
                    // sent. With a cap of 100 and files of 60 and 50 bytes, both go, and the total
                    // of 110 ends the batch. Files that Upload returns from early because usage is
                    // exceeded still count toward the total.
                    if (bytes > _maximumBytes)
                    {
                        _logging.LogInformation("Music_M", "uploaded " + bytes.ToString() + " bytes maximum size was set to " + _maximumBytes.ToString() + " ending this batch");
                        break;
                    }
                }
                catch (System.Exception ex)
                {
                    // The file stays pending for the next batch.
                    _logging.LogError("Music_M", "MediaVaultEngine.Go " + file.Local, ex);
                }
            }
        }
    }
}

/*
 * Uploads single music tracks through the base class's shared upload path, tagged with the music
 * origin. A track without a cached FileInfo gets one built from its parent folder's local path and
 * its own local name. That FileInfo is stored back on the track before the upload.
 */
using System.IO;

using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.Common;
using JalvaRia.Common.Media;

namespace JalvaRia.SyncDrive.Domain.DomainModel.Media
{
    public class MediaUploader : VaultBase
    {
        public MediaUploader(IVaultProvider vault, IDBProvider db, UserAuth auth, Repository repo, ILogging logging)
            :base(vault, auth, repo, logging)
        {
            _db = db;
            _origin = DBConstants.ORIGIN_MEDIA_MUSIC;
        }
        /// <summary>
        /// Left empty, so uploads through this class call no explorer refresh.
        /// </summary>
        public override void UpdateFileExplorer(string file)
        {
        }
        public void Upload(ITrack track)
        {
            if (track.File == null)
            {
                track.File = new FileInfo(Path.Combine(track.ParentFile.Parent.LocalPath, track.ParentFile.Local));
            }
            FileInfo infoLocal = track.File;
            Upload(track.ParentFile, ref infoLocal);
        }
    }
}

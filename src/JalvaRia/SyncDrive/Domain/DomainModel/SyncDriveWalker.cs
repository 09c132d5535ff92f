using System;
using System.Collections.Generic;
using System.IO;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Catch-up scan of the sync drive: queues files and folders that were added or changed while
    /// the program was not watching, and marks for remote delete the synced ones that are gone. At
    /// most maxFilesPerSync files are queued per walk.
    /// </summary>
    public class SyncDriveWalker : DriveWalker
    {
        private const long OriginSync = DBConstants.ORIGIN_SYNC;

        public SyncDriveWalker(string path, int maxFilesPerSync, IDBProvider db)
            : base(path, maxFilesPerSync, db)
        {
        }

        public override bool Go()
        {
            _walkedFilesToUpdate = 0;
            bool completed = Go(_parentFolder);
            // What the walk queued is sent now rather than at the engine's next retry.
            DomainDirector.SyncDriveEngine.StartProcessing();
            return completed;
        }

        protected override bool Go(string parentFolder)
        {
            if (_stopped)
                return !_stopped;
            try
            {
                FolderEntity parent = _db.GetFolderByLocalPath(parentFolder, OriginSync) ?? _db.AddFolderLocal(parentFolder);
                if (parent == null)
                    return !_stopped;

                DirectoryInfo folder = new DirectoryInfo(parentFolder);
                foreach (DirectoryInfo subFolder in folder.GetDirectories())
                {
                    if (_stopped)
                        return !_stopped;
                    if (!PathResolver.ShouldFilter(subFolder))
                        Go(Path.Combine(parentFolder, subFolder.Name));
                }

                foreach (FileInfo file in folder.GetFiles())
                {
                    if (_stopped || _walkedFilesToUpdate >= _maxFilesPerSync)
                        return !_stopped;
                    if (PathResolver.ShouldFilter(file))
                        continue;

                    FileEntity entity = _db.GetFileLocal(parent.RowId, file.Name);
                    if (entity == null)
                    {
                        if (_db.AddFileForUpload(file.FullName, OriginSync) != null)
                        {
                            DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(file.FullName, file.Length);
                            _walkedFilesToUpdate++;
                        }
                    }
                    else if (entity.Status == DBConstants.SQLDB_STATUS_SYNCED && entity.Origin != DataModelUtilities.DBOriginRemote && HasFileChanged(file, entity))
                    {
                        Log.LogDebug0("SyncDriveWalker: " + file.FullName + " has changed, queued for upload");
                        _db.FileChanged(file.FullName, OriginSync);
                        _walkedFilesToUpdate++;
                    }
                }

                // Synced files that are no longer on the drive were deleted while nobody watched.
                List<FileEntity> files = _db.GetFilesLocal(parentFolder, OriginSync);
                if (files != null)
                {
                    foreach (FileEntity file in files)
                    {
                        if (_stopped)
                            return !_stopped;
                        if (file.Status == DBConstants.SQLDB_STATUS_SYNCED && !String.IsNullOrEmpty(file.Remote)
                            && !File.Exists(Path.Combine(parentFolder, file.Local)))
                        {
                            _db.MarkFileForDeleteFromRemote(parent.RemotePath, file.Remote, OriginSync);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("SyncDriveWalker: " + parentFolder, ex);
            }
            return !_stopped;
        }
    }
}

/*
 * Registers local folder trees for backup in the database. AddFolder walks a directory
 * recursively. For each folder, InsertOrGet finds its row by full path or inserts a new row with
 * the backup-upload operation and waiting status. Only a newly inserted folder has its direct
 * files inserted; a folder already known is not rescanned for files, though its subfolders are
 * still visited. RemoveFolder deletes a folder's record tree by path.
 */
using System;
using System.IO;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel.Backup
{
    public class BackupDBHelper
    {
        internal IDBProvider Db;

        internal ILogging Logging;

        public BackupDBHelper(IDBProvider db, ILogging logging)
        {
            Db = db;
            Logging = logging;
        }

        #region Folder Record Members

        internal long InsertOrGet(DirectoryInfo folder, long parent, out bool added)
        {
            added = false;

            // Despite its name, this is the row of the folder itself, and -1 means it has no
            // record yet.
            long parentId = Db.GetFolderRowId(folder.FullName);

            if (parentId == -1)
            {
                parentId = Db.QuickPathInsert(folder.FullName, DataModelUtilities.GenerateRemotePathOptionallyWithRoot(folder.FullName, true), parent, SyncDriveConstants.OPERATION_BACKUP_UPLOAD, SyncDriveConstants.STATUS_BACKUP_WAITING, SyncDriveConstants.DEVICE_ID_WINDOWS);
                added = true;
            }

            return parentId;
        }

        /// <summary>
        /// Each insert has its own try, so one failing file is logged and the rest are still
        /// inserted.
        /// </summary>
        internal void InsertNewFiles(long parent, FileInfo[] files)
        {
            foreach (FileInfo file in files)
            {
                try
                {
                    Db.QuickFileInsert(parent, file.Name, file.Name, SyncDriveConstants.STATUS_BACKUP_WAITING, SyncDriveConstants.OPERATION_BACKUP_UPLOAD, SyncDriveConstants.DEVICE_ID_WINDOWS, file.Length);
                }
                catch (Exception e)
                {
                    Logging.LogError("BackupDBHelper.InsertNewFiles failed ", e);
                }
            }
        }

        public bool IsFolderBackedUp(string path)
        {
            // The lookup passes the Windows device id as its second argument.
            return Db.GetFolderByLocalPath(path, SyncDriveConstants.DEVICE_ID_WINDOWS) != null;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Returns how many folders were newly added: this one and those below it.
        /// </summary>
        public int AddFolder(DirectoryInfo folder, long parent)
        {
            // Worked example: a new folder with two new subfolders returns 3. A known folder with
            // one new subfolder returns 1.
            int added = 0;

            bool bAdded;
            long parentId = InsertOrGet(folder, parent, out bAdded);

            if (bAdded)
            {
                InsertNewFiles(parentId, folder.GetFiles());
                added++;
            }
            // This call is outside any try. For a subfolder, a failure here is caught by the
            // caller's loop and that subfolder is skipped. For the top folder, the failure reaches
            // the caller of AddFolder.
            DirectoryInfo[] subFolders = folder.GetDirectories();

            foreach (DirectoryInfo subFolder in subFolders)
            {
                try
                {
                    added += AddFolder(subFolder, parentId);
                }
                catch (Exception e)
                {
                    Logging.LogError("BackupDBHelper.AddFolder", e);
                    continue;
                }
            }

            return added;
        }

        public bool RemoveFolder(DirectoryInfo path)
        {
            long rowId = Db.GetFolderRowId(path.FullName);

            if (rowId != -1)
            {
                // Returns true only when a record exists and the recursive delete reports more
                // than zero rows. An unknown path gives false.
                if (Db.DeleteFolderRecursively(rowId) > 0)
                    return true;
            }

            return false;
        }

        #endregion
    }
}

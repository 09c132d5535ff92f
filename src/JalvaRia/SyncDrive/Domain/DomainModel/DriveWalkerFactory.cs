using System;

using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Walker type.
    /// </summary>
    public class DriveWalkerFactory
    {
        /// <summary>
        /// Walker instance dependent on the type of operation
        /// </summary>
        public enum WalkerType { Unknown, Sync, Backup }

        /// <summary>
        /// Create an instance of Synk Drive walker.
        /// </summary>
        /// <param name="type">Type of walker</param>
        /// <param name="path">Watched folder path</param>
        /// <param name="maxFilesPerSync">Max number of file/folder entries per drive walk</param>
        /// <param name="db">The database provider</param>
        /// <returns>An initailized instance of DriveWalker</returns>
        public static DriveWalker Create(WalkerType type, string path, int maxFilesPerSync, IDBProvider db)
        {
            // Only the Sync and Backup walker types exist; Unknown or any other value throws.
            switch (type)
            {
                case WalkerType.Sync:
                    return new SyncDriveWalker(path, maxFilesPerSync, db);

                case WalkerType.Backup:
                    return new BackupDriveWalker(path, maxFilesPerSync, db);

                default:
                    throw new Exception("Type " + type.ToString() + " is not supported");
            }
        }
    }   
}

/*
 * Base class for walkers that reconcile a local folder tree with the database. It holds the root
 * path, the database, a per-sync file limit and a stop flag, and offers a hash-based change check.
 * Subclasses implement both Go overloads.
 */
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;



using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public abstract class DriveWalker
    {
        protected IDBProvider _db;

        protected string _parentFolder;

        protected int _walkedFilesToUpdate;

        protected int _maxFilesPerSync;

        protected bool _stopped;

        public DriveWalker(string path, int maxFilesPerSync, IDBProvider db)
        {
            _parentFolder = path;
            _maxFilesPerSync = maxFilesPerSync;
            _db = db;
            _stopped = false;
        }

        /// <summary>
        /// Only sets the flag. A walk in progress notices it at its next check and returns false.
        /// </summary>
        public void Stop()
        {
            _stopped = true;
        }

        #region abstract
        public abstract bool Go();
        #endregion 

        #region helpers
        protected bool HasFileChanged(FileInfo file, FileEntity dbFile)
        {
            // A fresh checksum is computed from the file on each call, and any difference from the
            // stored hash counts as a change.
            if (!string.IsNullOrEmpty(dbFile.Hash))
                return dbFile.Hash != Utilities.CalculateChecksum(file.FullName);

            // no hash on the record: no local file change detection
            return false;
        }

        protected abstract bool Go(string path);

        #endregion
    }
}

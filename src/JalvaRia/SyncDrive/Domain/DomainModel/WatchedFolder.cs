using System;
using System.Text;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Domain.DataModel;

using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
	/// <summary>
	///		Encapsulates the monitor and the drive walker required to watch a folder.
	/// </summary>
	public class WatchedFolder : IDisposable
	{
        /// <summary>
        /// Passes DriveMonitor's root-deleted notice on to owners of this folder.
        /// </summary>
        public delegate void ParentDeletedHandler(string path);
        public event ParentDeletedHandler OnParentDeleted;

		#region Public Properties
        public bool IsExiting { get; set; }
        public bool IsActive { get; set; }

        private DateTime _lastUsageBroadcast = DateTime.Now;
        /// <summary>
        /// 128 entries per walk is the default; only the public constructor reads a value from the
        /// registry provider.
        /// </summary>
        private int _maxFilesPerSync = 128;

		#region Constructors
        /// <summary>
        /// Lighter constructor used for one-off reconcile scans: no argument checks, no registry
        /// provider, and the default batch size.
        /// </summary>
        internal WatchedFolder(string path, 
			                   Int64 dbOrigin,
			                   IDBProvider db, 
			                   IDBQueueProvider queue)
        {
            Path = path;
            _dborigin = dbOrigin;
            _db = db;
            _queue = queue;
			_removed = false;
		}

        /// <summary>
        /// Encapsulates the monitor required to watch a folder.
        /// 
        /// </summary>
        /// <param name="path"></param>
        /// <param name="dbOrigin"></param>
        /// <param name="db"></param>
        /// <param name="registryHandler"></param>
        /// <param name="queue"></param>
        public WatchedFolder(string path,
                             Int64 dbOrigin,
                             IDBProvider db,
                             IRegistryProvider registryHandler,
			                 IDBQueueProvider queue)
		{
            if (path == null)
                throw new ArgumentNullException("path");
            if (db == null)
                throw new ArgumentNullException("db");
            if (registryHandler == null)
                throw new ArgumentNullException("registryHandler");
            if (queue == null)
                throw new ArgumentNullException("queue");

            Path = path;
            _dborigin = dbOrigin;
            _db = db;
            _registryHandler = registryHandler;
			_queue = queue;
			_removed = false;

            _maxFilesPerSync = _registryHandler.MaxFilesPerSync;
		}

		#endregion Constructors

		public Usage CurrentUsage { get; set; }

		/// <summary>
		///		Gets the DB origin.
		/// </summary>
        public Int64 DBOrigin
		{
			get { return _dborigin; }
		}

		/// <summary>
		///		Gets the path.
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		///		Gets the started.
		/// </summary>
		public bool Started
		{
			get { return _started; }
			set { _started = value; }
		}

		/// <summary>
		/// Gets a value indicating whether Completed.
		/// </summary>
		public bool Completed
		{
			get { return _completed; }
		}

		/// <summary>
		/// Gets a value indicating if removed from config.
		/// </summary>
		public bool Removed
		{
			get { return _removed; }
			set { _removed = value; }
		}

		#endregion Public Properties

		#region Public Methods

		/// <summary>
		///		Converts to string.
		/// </summary>
		/// <returns></returns>
		public sealed override string ToString()
		{
            StringBuilder builder = new StringBuilder();
            builder.Append("[Path:");
            builder.Append(Path);
            builder.Append("][DB Origin:");
            builder.Append(_dborigin.ToString());
            builder.Append("]");
			return builder.ToString();
		}

		#endregion Public Methods

		#region IDisposable Methods

		/// <summary>
		/// <inheritdoc />
		/// </summary>
		public void Dispose()
		{
			Stop();
		}

		#endregion IDisposable Methods

        #region Internal Methods

        /// <summary>
        /// Starts the FolderWatch and its internal drive monitor.
        /// </summary>
        public void Start()
		{
            // Start is idempotent; once started, later calls do nothing until Stop runs.
            if (!_started)
            {
				_folderMonitor = new DriveMonitor(this, _db);
                // The handler is attached before Start, so a root deletion is never missed.
                _folderMonitor.OnParentDeleted += new DriveMonitor.ParentDeletedHandler(_folderMonitor_OnParentDeleted);
				_folderMonitor.Start(Path, _queue);

				_started = true;
            }
		}

        void _folderMonitor_OnParentDeleted(string path)
        {
            if (OnParentDeleted != null)
                OnParentDeleted(path);
        }

        /// <summary>
        /// Stops the FolderWatch, its drive walker and its internal drive monitor.
        /// </summary>
        public void Stop()
		{
            // The walker is stopped as well as the monitor, so an ongoing scan ends when the
            // folder stops.
            if (_started)
            {
                if (_walker != null)
                    _walker.Stop();

                if(_folderMonitor != null)
					_folderMonitor.Stop();

                _started = false;
			}
        }

        #endregion Internal Methods

        #region Internal Walker Methods

        /// <summary>
        /// Starts the drive walker that is suitable for this drive or directory.
        /// </summary>
        public void RunDriveWalker()
		{
			// reset walker run status to false; a removed folder is not walked
			_completed = false;
			if (_removed)
				return;

			//create appropriate walker
			DriveWalkerFactory.WalkerType type = DriveWalkerFactory.WalkerType.Unknown;
			// The origin picks the walker: ISync sync roots use Sync, Cloudcells backup roots use
			// Backup; other origins never walk and Completed stays false.
			switch (_dborigin)
			{ 
				case DataModelUtilities.DBOriginISync:
					{
						type = DriveWalkerFactory.WalkerType.Sync;
						break;
					}
				case DataModelUtilities.DBOriginCloudcells:
					{
						type = DriveWalkerFactory.WalkerType.Backup;
						break;
					}
			}

			//if unkown, then return (walker completed false)
			if (type == DriveWalkerFactory.WalkerType.Unknown)
				return;

            _walker = DriveWalkerFactory.Create(type, Path, _maxFilesPerSync, _db);
            // Go reports whether the walk finished or was stopped partway through.
            _completed = _walker.Go();
			Common.Log.LogInformation("Drive-walk for '" + this.Path 
			                          + (_completed ? "' completed." : " was stopped."));
		}

        #endregion Internal Walker Methods

		#region Private Fields

        private long _dborigin;

        /// <summary>
        /// A wrapper on the queue to execute a method call on a queued item only if the given conditions are true. In a new thread.
        /// </summary>
        private IDBQueueProvider _queue;

        private DriveMonitor _folderMonitor;
        private IDBProvider _db;
        private DriveWalker _walker;

        private bool _started = false;
        private bool _completed = false;
        private bool _removed = false;

        private IRegistryProvider _registryHandler;
			
		#endregion Private Fields
	}
}

using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;
using Domain.DataModel;
using JalvaRia.SyncDrive.Domain.Model;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Linq;
using System.Diagnostics;
using JalvaRia.Common.Media;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBAccess : IDBProvider, IDisposable
    {
        /// <summary>
        /// Transaction currently in effect for this instance. newSQLiteCommand puts every new
        /// command on the same connection into it, so Update, GetFolders and other helpers called
        /// while a method holds it join the same commit or rollback. Each method that begins it
        /// disposes it and sets it back to null afterwards, so later commands run in autocommit
        /// again. It is one field per instance, not per thread.
        /// </summary>
        internal SQLiteTransaction trans;
        /// <summary>
        /// Sink for debug and error messages. It is assigned in the constructor before the path
        /// check, and ExecuteCommand uses it to log failed statements together with their SQL text.
        /// </summary>
        ILogging Logging;
        /// <summary>
        /// Null until Open connects and null again after Dispose. Open tests it to decide whether
        /// to connect, and the methods that begin transactions skip their work entirely while it is
        /// null.
        /// </summary>
        private SQLiteConnection _connection;
        /// <summary>
        /// Location of the database file, fixed at construction. Open creates the file and any
        /// missing directory on first use.
        /// </summary>
        private readonly string _pathToSQLDatabaseFile;
        public delegate void RootStatusHandler(long status);
        /// <summary>
        /// Raised with a folder status code when a top-level folder's status is reported, and with
        /// Pending after each folder rename attempt.
        /// </summary>
        public event RootStatusHandler OnRootStatus;
        /// <summary>
        /// Cached column lists for the SELECT statements below. Each stays null until its property
        /// first builds it.
        /// </summary>
        private string _folderFields;
        private string _fileFields;
        private string _folderMinimumFields;
        private string _linkFields;

        /// <summary>
        /// Slots of the six-element count array that ReadStatuses fills and DetermineStatus reads.
        /// For the pending, progress, synced and assembly slots, ReadStatuses compares stored
        /// status values against these same numbers, so a child row whose status is 2 is counted in
        /// slot 2. Slot 0 is never written.
        /// </summary>
        const int INDEX_SQLDB_STATUS_PENDING = 1;
        const int INDEX_SQLDB_STATUS_PROGRESS = 2;
        const int INDEX_SQLDB_STATUS_SYNCED = 3;
        const int INDEX_SQLDB_STATUS_ERROR = 4;
        const int INDEX_SQLDB_STATUS_PENDING_ASSEMBLY = 5;

        /// <summary>
        /// This is the minimum set of fields necessary to determine the root status
        /// </summary>
        internal string FolderMinimumFields
        {
            get
            {
                // Built on first access and then reused. Two threads racing here would only build
                // the same string twice.
                if (_folderMinimumFields == null)
                {
                    StringBuilder sb = new StringBuilder();

                    // rowid, localpath, status and parent are what the upward status walk in
                    // UpdateFolderStatus needs. That walk appends operation to this list when it
                    // reads each parent, so that it can test for a pending rename.
                    sb.Append("rowid");
                    sb.Append(',');
                    sb.Append("localpath");
                    sb.Append(',');
                    sb.Append("status");
                    sb.Append(',');
                    sb.Append("parent");

                    _folderMinimumFields = sb.ToString();
                }

                return _folderMinimumFields;
            }
        }

        string _playlistFields;

        /// <summary>
        /// Column list for every playlist SELECT in this class. DBPlaylist is constructed from
        /// readers that return exactly these columns.
        /// </summary>
        internal string PlaylistFields
        {
            get
            {
                if (_playlistFields == null)
                {
                    StringBuilder sb = new StringBuilder();

                    sb.Append("rowid");
                    sb.Append(',');
                    sb.Append("name");
                    sb.Append(',');
                    sb.Append("status");
                    sb.Append(',');
                    sb.Append("vaultid");
                    sb.Append(',');
                    sb.Append("lastupdate");
                    sb.Append(',');
                    sb.Append("selected");
                    sb.Append(',');
                    sb.Append("sourceId");
                    sb.Append(',');
                    sb.Append("source");

                    _playlistFields = sb.ToString();
                }

                return _playlistFields;
            }
        }

        string _trackFields;

        /// <summary>
        /// Column list for every track SELECT. DBTrack is built from readers holding these columns,
        /// and parent holds the rowid of the file row behind the track, which the track getters
        /// load as ParentFile.
        /// </summary>
        internal string TrackFields
        {
            get
            {
                if (_trackFields == null)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("rowid");
                    sb.Append(',');
                    sb.Append("parent");
                    sb.Append(',');
                    sb.Append("sourceId");
                    sb.Append(',');
                    sb.Append("source");
                    sb.Append(',');
                    sb.Append("selected");
                    sb.Append(',');
                    sb.Append("artist");
                    sb.Append(',');
                    sb.Append("album");
                    sb.Append(',');
                    sb.Append("name");
                    sb.Append(',');
                    sb.Append("status");

                    _trackFields = sb.ToString();
                }

                return _trackFields;
            }
        }

        /// <summary>
        /// Gets the folder fields.
        /// </summary>
        /// <value>The folder fields.</value>
        internal string FolderFields
        {
            // Full folder column list, used wherever a complete DBFolder is built from a row, for
            // example by GetFolderByRow, GetFolderByPath, GetNextFolder and GetChildFolders.
            get
            {
                if (_folderFields == null)
                {
                    StringBuilder sb = new StringBuilder();

                    sb.Append("rowid");
                    sb.Append(',');
                    sb.Append("localpath");
                    sb.Append(',');
                    sb.Append("additional1");
                    sb.Append(',');
                    sb.Append("remotepath");
                    sb.Append(',');
                    sb.Append("status");
                    sb.Append(',');
                    sb.Append("origin");
                    sb.Append(',');
                    sb.Append("lastupdate");
                    sb.Append(',');
                    sb.Append("parent");
                    sb.Append(',');
                    sb.Append("operation");
                    sb.Append(',');
                    sb.Append("error");
                    sb.Append(',');
                    sb.Append("remoteupdate");

                    _folderFields = sb.ToString();
                }
                return _folderFields;
            }
        }

        /// <summary>
        /// Column list for the link table, built on first access like the other field lists.
        /// </summary>
        public string LinkFields
        {
            get
            {
                if (_linkFields == null)
                {
                    StringBuilder sb = new StringBuilder();

                    sb.Append("rowid");
                    sb.Append(',');
                    sb.Append("checksum");
                    sb.Append(',');
                    sb.Append("href");
                    sb.Append(',');
                    sb.Append("parent_type");
                    sb.Append(',');
                    sb.Append("length");
                    sb.Append(',');
                    sb.Append("parent");
                    sb.Append(',');
                    sb.Append("range");
                    sb.Append(',');
                    sb.Append("rel");

                    _linkFields = sb.ToString();
                }

                return _linkFields;
            }
        }

        /// <summary>
        /// Gets the file fields.
        /// </summary>
        /// <value>The file fields.</value>
        internal string FileFields
        {
            // Full file column list, used by every query that builds a DBFile, so callers can read
            // local, remote, parent, status, error and additional1 from the result.
            get
            {
                if (_fileFields == null)
                {
                    StringBuilder sb = new StringBuilder();

                    sb.Append("rowid");
                    sb.Append(',');
                    sb.Append("error");
                    sb.Append(',');
                    sb.Append("additional1");
                    sb.Append(',');
                    sb.Append("hash");
                    sb.Append(',');
                    sb.Append("lastupdate");
                    sb.Append(',');
                    sb.Append("length");
                    sb.Append(',');
                    sb.Append("origin");
                    sb.Append(',');
                    sb.Append("local");
                    sb.Append(',');
                    sb.Append("operation");
                    sb.Append(',');
                    sb.Append("parent");
                    sb.Append(',');
                    sb.Append("progress");
                    sb.Append(',');
                    sb.Append("remote");
                    sb.Append(',');
                    sb.Append("remoteupdate");
                    sb.Append(',');
                    sb.Append("status");

                    _fileFields = sb.ToString();
                }
                return _fileFields;
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="DBAccess"/> class.
        /// </summary>
        /// <param name="pathToSQLDatabaseFile">The path to SQL database file.</param>
        public DBAccess(string pathToSQLDatabaseFile, ILogging logging)
        {
            // Only stores the path and the logger; nothing touches the disk until Create opens the
            // database. A null or empty path is rejected with ArgumentNullException.
            Logging = logging;
            if (string.IsNullOrEmpty(pathToSQLDatabaseFile))
                throw new ArgumentNullException("pathToSQLDatabaseFile");

            _pathToSQLDatabaseFile = pathToSQLDatabaseFile;
        }



        /// <summary>
        /// Creates a new SQLiteCommand while behaving as a command factory
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <returns></returns>
        internal SQLiteCommand newSQLiteCommand(string sql)
        {
            // Factory for every command in this class, so the rule about the shared transaction
            // lives in one place.
            SQLiteCommand command = null;

            // Debug.WriteLine is compiled only into debug builds, so this trace of each statement
            // costs nothing in release builds.
            System.Diagnostics.Debug.WriteLine("newSQLiteCommand : " + sql);

            // A transaction started on a connection other than _connection cannot take commands
            // for _connection. In that case the command is created without it and runs in
            // autocommit, and the mismatch is logged.
            if (trans != null)
            {
                if (trans.Connection != _connection)
                {
                    Logging.LogDebug0("DBLayer", "newSQLiteCommand: trans.Connection != _connection");

                    Logging.LogDebug0("DBLayer", "newSQLiteCommand: trans.Connection != _connection");
                    command = new SQLiteCommand(sql, _connection);
                }
                else
                {
                    command = new SQLiteCommand(sql, _connection, trans);
                }
            }
            else
            {
                // No transaction is open, so the statement commits on its own as soon as it runs.
                command = new SQLiteCommand(sql, _connection);
            }

            return command;
        }

        /// <summary>
        /// Quicks the file insert.
        /// </summary>
        /// <param name="parent">The parent row id.</param>
        /// <param name="localName">Name of the local.</param>
        /// <param name="remoteName">Name of the remote.</param>
        /// <param name="status">The status.</param>
        /// <param name="operation">The operation.</param>
        /// <param name="origin">The origin.</param>
        /// <param name="length"></param>
        /// <returns></returns>
        public long QuickFileInsert(long parent, string localName,
            string remoteName, long status, long operation, long origin, long length)
        {
            // Stays -1 when any step fails; on success it holds the rowid of the new file row.
            long result = -1;
            SQLiteCommand command = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("INSERT INTO ");
                sb.Append("file");
                sb.Append(" (");

                // parent, status, operation, origin and length are longs written straight into the
                // SQL text. The two names are bound as parameters, so quotes or other characters
                // in a file name cannot break the statement.
                sb.Append("parent");
                sb.Append(',');
                sb.Append("local");
                sb.Append(',');
                sb.Append("remote");
                sb.Append(',');
                sb.Append("status");
                sb.Append(',');
                sb.Append("operation");
                sb.Append(',');
                sb.Append("origin");
                sb.Append(',');
                sb.Append("length");

                sb.Append(") VALUES (");

                sb.Append(parent);
                sb.Append(',');
                sb.Append("@local");
                sb.Append(',');
                sb.Append("@remote");
                sb.Append(',');
                sb.Append(status);
                sb.Append(',');
                sb.Append(operation);
                sb.Append(',');
                sb.Append(origin);
                sb.Append(',');
                sb.Append(length);
                sb.Append(')');

                command = newSQLiteCommand(sb.ToString());
                command.Parameters.AddWithValue("@local", localName);
                command.Parameters.AddWithValue("@remote", remoteName);

                // The transaction begins after the command was created, so it is set on the
                // command explicitly. It replaces whatever trans held before.
                trans = _connection.BeginTransaction();
                command.Transaction = trans;
                // The insert itself runs inside the new transaction.
                command.ExecuteNonQuery();

                command = new SQLiteCommand("SELECT last_insert_rowid()");
                command.Transaction = trans;
                SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    result = (long)reader[0];
                }
                trans.Commit();
            }
            catch (System.Exception)
            {
                // The error is swallowed, so the caller sees only -1. Rollback is attempted only
                // while the connection is still open.
                if (_connection.State == System.Data.ConnectionState.Open)
                {
                    trans.Rollback();
                }
            }
            finally
            {
                // This runs on every path, so trans never stays set after this call and later
                // commands go back to autocommit.
                trans.Dispose();
                trans = null;
                if (command != null)
                {
                    command.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the folder row id.
        /// </summary>
        /// <param name="local">The local.</param>
        /// <returns></returns>
        public long GetFolderRowId(string local)
        {
            // -1 means no folder row has this local path. The query does not filter by origin, so
            // when several origins share a path, the first matching row decides the result.
            long result = -1;

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append("rowid");
            sb.Append(" FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append("localpath");
            sb.Append(" = @local");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Parameters.AddWithValue("@local", local);

            // Prepare compiles the statement before it runs, and the first row, if there is one,
            // supplies the rowid.
            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    result = (long)reader[0];
                }
            }
            command.Dispose();
            return result;
        }

        /// <summary>
        /// Quicks the path insert.
        /// </summary>
        /// <param name="local"></param>
        /// <param name="remote"></param>
        /// <param name="parent">The parent.</param>
        /// <param name="operation">The operation.</param>
        /// <param name="status">The status.</param>
        /// <param name="origin">The origin.</param>
        /// <returns></returns>
        public long QuickPathInsert(string local, string remote, long parent, long operation, long status, long origin)
        {
            // Same pattern as QuickFileInsert but for the folder table: -1 on failure, otherwise
            // the rowid of the new folder.
            long result = -1;
            SQLiteCommand command = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("INSERT INTO ");
                sb.Append("folder");
                sb.Append(" (");

                // Numeric columns are written into the text, while the local and remote paths are
                // bound as parameters.
                sb.Append("parent");
                sb.Append(',');
                sb.Append("localpath");
                sb.Append(',');
                sb.Append("remotepath");
                sb.Append(',');
                sb.Append("operation");
                sb.Append(',');
                sb.Append("status");
                sb.Append(',');
                sb.Append("origin");

                sb.Append(") VALUES (");

                sb.Append(parent);
                sb.Append(",");
                sb.Append("@local");
                sb.Append(",");
                sb.Append("@remote");
                sb.Append(",");
                sb.Append(operation);
                sb.Append(",");
                sb.Append(status);
                sb.Append(",");
                sb.Append(origin);
                sb.Append(")");


                command = newSQLiteCommand(sb.ToString());
                command.Parameters.AddWithValue("@local", local);
                command.Parameters.AddWithValue("@remote", remote);

                // Begun after the command exists, so it is set on the command by hand. The finally
                // block below disposes and clears it again.
                trans = _connection.BeginTransaction();

                command.Transaction = trans;
                command.ExecuteNonQuery();

                command = new SQLiteCommand("SELECT last_insert_rowid()");
                command.Transaction = trans;
                SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    result = (long)reader[0];
                }

                trans.Commit();

            }
            catch (System.Exception)
            {
                // Failures are swallowed and reported to the caller only as -1.
                if (_connection.State == System.Data.ConnectionState.Open)
                {
                    trans.Rollback();
                }
            }
            finally
            {

                trans.Dispose();
                trans = null;
                if (command != null)
                {
                    command.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <returns></returns>
        public int ExecuteCommand(string sql)
        {
            // Convenience overload with no bound parameters. The same locking and error handling
            // apply.
            return ExecuteCommand(sql, new SQLiteParameter[0]);
        }

        /// <summary>
        /// Executes the command with bound parameters.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        internal int ExecuteCommand(string sql, params SQLiteParameter[] parameters)
        {
            // Every statement run through here is serialized on DBQueueProvider._bufferLock.
            // GetNextFile, GetNextFolder, AddFile and AddFolder hold the same lock, and because C#
            // locks are re-entrant, those methods can call this while already holding it.
            lock (DBQueueProvider._bufferLock)
            {
                try
                {
                    SQLiteCommand command = newSQLiteCommand(sql);
                    command.Parameters.AddRange(parameters);
                    // Returns the number of rows changed, which callers test against 1, greater
                    // than 0, or at least 0.
                    return command.ExecuteNonQuery();
                }
                catch (System.Exception oops)
                {
                    // the command did not work
                    Logging.LogError("DBLayer", "Command:" + sql, oops);
                }
            }
            // Reached only when the statement threw. The -1 lets callers tell a failure apart from
            // an update that matched no rows.
            return -1;

        }

        /// <summary>
        /// Creates the schema.
        /// </summary>
        /// <returns></returns>
        public bool CreateSchema()
        {
            // Builds all tables from the Schema resource, one statement per line.
            Logging.LogDebug0("DBLayer", "CreateSchema");
            return ExecuteBulkSQL(global::Domain.DataModel.Resource.Schema);
        }

        /// <summary>
        /// Runs the FlushDB resource through the same line-by-line executor.
        /// </summary>
        public bool Flush()
        {
            return ExecuteBulkSQL(global::Domain.DataModel.Resource.FlushDB);
        }

        /// <summary>
        /// Executes the bulk SQL.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <returns></returns>
        internal bool ExecuteBulkSQL(string sql)
        {
            try
            {
                // Each non-empty line becomes one statement, so every statement in the resource
                // must sit on a single line. Example: a resource with two statements on two lines
                // and a blank line between them runs as two commands, because the blank line is
                // dropped.
                string[] tokens = sql.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string t in tokens)
                {
                    // The row count is ignored. A failing line is logged by ExecuteCommand, which
                    // returns -1, and the loop goes on to the next line, so one bad statement does
                    // not stop the rest.
                    ExecuteCommand(t);
                }
            }
            catch (System.Exception oops)
            {
                // Only an exception outside ExecuteCommand, such as a null sql string reaching
                // Split, ends up here and makes the result false.
                Logging.LogError("DBLayer", oops);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens this instance.
        /// </summary>
        /// <returns></returns>
        private bool Open()
        {
            // A connection that is already open is reused; only the schema delta below runs again.
            if (_connection == null)
            {
                FileInfo databaseFile = new FileInfo(_pathToSQLDatabaseFile);

                // Creates the directory that will hold the database file if it is missing, so that
                // CreateFile does not fail on a first run.
                if (databaseFile.Directory != null && !databaseFile.Directory.Exists)
                {
                    databaseFile.Directory.Create();
                }

                // Captured before CreateFile, because afterwards the file always exists and a new
                // database could no longer be told from an old one.
                bool preexisting = databaseFile.Exists;

                if (!databaseFile.Exists)
                {
                    SQLiteConnection.CreateFile(_pathToSQLDatabaseFile);
                }



                _connection = new SQLiteConnection();
                // The connection string points at the file and asks for UTF-16 text encoding.
                _connection.ConnectionString = "Data Source=" + _pathToSQLDatabaseFile + ";" +
                "UseUTF16Encoding=True";

                _connection.Open();

                // Only a freshly created file gets the full schema. If CreateSchema reports
                // failure, Dispose closes and nulls the connection, the delta step is skipped, and
                // Open returns false.
                if (!preexisting)
                {
                    if (!CreateSchema())
                    {
                        Dispose();
                    }
                }
            }

            // upgrade database when model changes
            if (_connection != null)
            {
                // Runs on every Open, for new and old databases alike. A delta line that fails,
                // for example because its change is already present, is only logged.
                ApplySchemaDelta();
            }

            return (_connection != null);
        }

        public bool ApplySchemaDelta()
        {
            // Applies the SchemaDelta resource with the same one-statement-per-line rule as
            // CreateSchema.
            Logging.LogDebug0("DBLayer", "ApplySchemaDelta");

            return ExecuteBulkSQL(global::Domain.DataModel.Resource.SchemaDelta);
        }

        /// <summary>
        /// Raised with the file entity after a successful file update or progress write.
        /// </summary>
        public event JalvaRia.SyncDrive.Domain.DataModel.FileModifiedHandler OnFileModified;
        /// <summary>
        /// Raised with upload counts and byte totals for track uploads; FireMusicEvent computes
        /// them.
        /// </summary>
        public event MusicTrackProgressHandler OnMusicTrackProgress;

        /// <summary>
        /// Creates this instance.
        /// </summary>
        /// <returns></returns>
        public bool Create()
        {
            // Public entry point for opening. Returns false when the connection could not be set
            // up.
            return Open();
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Closes and disposes the connection and sets it to null, so a second call finds
            // nothing to do. trans is not touched here.
            Logging.LogDebug0("DBLayer", "Entering DBAccess.Dispose()");
            if (_connection != null)
            {
                _connection.Close();
                Logging.LogDebug0("DBLayer", "About to call _connection.Dispose()");
                _connection.Dispose();
                _connection = null;
                Logging.LogDebug0("DBLayer", "Leaving DBAccess.Dispose()");
            }
        }

        public bool FolderContainsKey(FolderEntity folder, string key)
        {
            // Asks whether the row behind this folder was loaded with the given column. The answer
            // depends on the field list used by the query that built the folder.
            return (folder as DBFolder).Raw.ContainsKey(key);
        }

        public bool ChangeLocalAndRemoteFolder(FolderEntity parent, string newPath, long origin)
        {
            // Renames a folder on both sides at once, so no remote rename is queued. localStart
            // keeps the old local path, which UpdateFolderPaths needs as the prefix to replace in
            // every descendant.
            var fields = new string[] { "localpath", "remotepath" };
            string localStart = parent.LocalPath;
            parent.LocalPath = newPath;
            // The remote path is derived from the new local path and gets the root prefix only for
            // Vault folders.
            parent.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(newPath, origin == (long)FolderOrigin.Vault);
            bool result = false;
            if (_connection != null)
            {
                //we have to do both together, else the file sync would kick in and produce a conflict..
                trans = _connection.BeginTransaction();
                // This Update runs inside the transaction just begun, because newSQLiteCommand
                // attaches trans to each command it creates.
                result = Update(parent, fields);
                if (result)
                {
                    // Lists direct children only; each child's subtree is handled recursively by
                    // UpdateFolderPaths. Because of result && ..., the first failing child skips
                    // the rest and the whole rename rolls back.
                    var dict = GetFolders((parent as DBFolder).RowId);
                    foreach (var item in dict)
                    {
                        result = result && UpdateFolderPaths(item.Value, localStart, newPath, false, origin == (long)FolderOrigin.Vault);

                    }
                }
                if (!result)
                {
                    trans.Rollback();
                }
                else
                {
                    trans.Commit();
                    // The shell refresh happens only after a successful commit.
                    DataModelUtilities.UpdateExplorerObject(newPath);
                }
                // trans is cleared on both outcomes so that later commands do not attach to a
                // finished transaction.
                trans.Dispose();
                trans = null;

                // Pending is reported whether the rename committed or rolled back.
                if (OnRootStatus != null)
                {
                    OnRootStatus((long)Folder.StatusCode.Pending);
                }
            }
            return result;
        }

        public bool MarkFolderForRenameFromLocalPath(string oldPath, string newPath, long origin)
        {
            // Queues a remote rename for a folder after a local rename. The paths of the folder
            // and of all its descendants are rewritten in one transaction, and false is returned
            // when the folder is unknown or any write fails.
            Logging.LogDebug0("DBLayer", "Entering MarkFolderForRenameFromLocalPath - origin = " + origin.ToString());
            Logging.LogDebug0("DBLayer", "oldPath = " + oldPath);
            Logging.LogDebug0("DBLayer", "newPath = " + newPath);
            bool result = false;
            bool preserveAdditionalFields = true;
            // Looked up by the old local path and the caller's origin. An unknown folder makes the
            // method return false without changes.
            FolderEntity parent = GetFolderByLocalPath(oldPath, origin);
            if (parent != null)
            {
                // additional1 keeps the remote path the rename must start from. A settled folder
                // (not pending, not already renaming) with an empty additional1 stores its current
                // remote path there; if additional1 already has a value, children are told not to
                // overwrite theirs. A pending or renaming folder fills it only when empty.
                // Example: a synced folder at remote /A renamed to B gets additional1 = /A, and
                // renaming it again to C while still pending keeps /A.
                bool notPending = parent.Status != ((long)Folder.StatusCode.Pending);
                bool notRenameRemote = parent.Operation != ((long)Folder.OperationCode.RenameRemote);

                if (notPending && notRenameRemote)
                {
                    if (string.IsNullOrEmpty((parent as DBFolder).Additional1))
                    {
                        (parent as DBFolder).Additional1 = parent.RemotePath;
                    }
                    else
                        preserveAdditionalFields = false;
                }
                else if (string.IsNullOrEmpty((parent as DBFolder).Additional1))
                {
                    (parent as DBFolder).Additional1 = parent.RemotePath;
                }

                if (_connection != null)
                {
                    // The folder row and every descendant change under one transaction, so a
                    // failure anywhere leaves all paths as they were.
                    trans = _connection.BeginTransaction();
                    parent.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(newPath, origin == (long)FolderOrigin.Vault);
                    Logging.LogDebug0("DBLayer", "parent.RemotePath = " + parent.RemotePath);
                    parent.LocalPath = newPath;
                    // RenameRemote and Pending are set before Update. Update clears operation and
                    // additional1 only for synced folders, so these values reach the database
                    // unchanged.
                    parent.Operation = (long)Folder.OperationCode.RenameRemote;
                    parent.Status = (long)Folder.StatusCode.Pending;
                    result = Update(parent,
                        new string[] { "localpath", "status", "operation", "remotepath",
                            "additional1" });
                    if (result)
                    {
                        var dict = GetFolders((parent as DBFolder).RowId);
                        foreach (var item in dict)
                        {
                            // preserveAdditionalFields decides whether each descendant saves its
                            // current remote path into additional1 before its paths are rewritten.
                            result = result && UpdateFolderPaths(item.Value, oldPath, newPath, preserveAdditionalFields, origin == (long)FolderOrigin.Vault);
                        }
                    }
                    // Same commit or rollback rule as ChangeLocalAndRemoteFolder; the shell
                    // refresh runs only after a commit.
                    if (!result)
                    {
                        trans.Rollback();
                    }
                    else
                    {
                        trans.Commit();
                        DataModelUtilities.UpdateExplorerObject(newPath);
                    }
                    trans.Dispose();
                    trans = null;

                    if (OnRootStatus != null)
                        OnRootStatus((long)Folder.StatusCode.Pending);
                }
            }
            return result;
        }

        internal bool UpdateFolderPaths(FolderEntity folder, string oldPath, string newPath, bool updateAdditional1, bool withRoot)
        {
            bool returnResult = false;
            // Only folders whose local path starts with oldPath are rewritten. A folder that does
            // not match returns false, and the callers' result && chain treats that as a failure.
            if (folder.LocalPath.IndexOf(oldPath) == 0)
            {
                string folderOldPath = folder.LocalPath;
                // The tail after the old prefix is kept. Example: oldPath C:\A, newPath C:\B and a
                // folder at C:\A\x\y give commonPath \x\y and the new local path C:\B\x\y.
                string commonPath = folder.LocalPath.Substring(oldPath.Length);
                folder.LocalPath = newPath + commonPath;
                // When asked to, the remote path from before this rename is saved into additional1
                // first, so a later remote rename can still find the folder under its old name.
                if (updateAdditional1) (folder as DBFolder).Additional1 = folder.RemotePath;
                // The new remote path is rebuilt from the new local path, with or without the root
                // prefix as the caller chose.
                folder.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(folder.LocalPath, withRoot);
                returnResult = Update(folder, new string[] { "localpath", "remotepath", "additional1" });
                if (returnResult)
                {
                    var dict = GetFolders((folder as DBFolder).RowId);
                    foreach (var item in dict)
                    {
                        // Grandchildren are rewritten against this folder's own old and new local
                        // paths. These share the replaced prefix, so the same rule holds at every
                        // depth.
                        returnResult = returnResult && UpdateFolderPaths(item.Value, folderOldPath, folder.LocalPath, updateAdditional1, withRoot);
                    }
                }
            }
            return returnResult;
        }

        public bool ChangeLocalAndRemoteFilename(FileEntity file, string newLocalAndRemoteFilename)
        {
            // Renames a file on both sides at once without queuing a remote rename. The row is
            // found by its old local name and its parent rowid.
            var fields = new string[] { "local", "remote" };

            StringBuilder sb = new StringBuilder();
            sb.Append("local");
            sb.Append(" = @oldlocal");

            sb.Append(" AND ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append((file.Parent as DBFolder).RowId);

            // The old name is bound before the entity's names are overwritten below. Reversing
            // these steps would make the WHERE clause look for the new name and match nothing.
            SQLiteParameter oldLocal = new SQLiteParameter("@oldlocal", file.Local);

            //we will update both simultaniously. If there are mirroring issues, the user will get a conflict.
            (file as DBFile).Local = newLocalAndRemoteFilename;
            (file as DBFile).Remote = newLocalAndRemoteFilename;

            // DBFile.Update builds the UPDATE for the listed columns, using the WHERE text given
            // here.
            string sql = ((DBFile)file).Update(fields, sb.ToString());
            // True only when exactly one row changed; a missing row or a failed statement (-1)
            // gives false.
            return ExecuteCommand(sql, oldLocal) == 1;
        }

        public bool MarkFileForRenameFromLocalPath(string oldPath, string newPath, long origin)
        {
            // A .tmp file that no longer exists and is renamed counts as a temp file turned into
            // its final name. Such a rename also refreshes the row's length and origin.
            FileInfo oldName = new FileInfo(oldPath);
            bool isTemp = (oldName.Extension == ".tmp") && !oldName.Exists;
            // The row is found under the old name; with no such row the method returns false.
            DBFile file = GetFileLocal(oldPath, origin) as DBFile;
            if (file != null)
            {
                FileInfo newName = new FileInfo(newPath);
                if (newName != null)
                {
                    if (!string.IsNullOrEmpty(newName.Name))
                    {
                        //if status is not pending or is a pending download, we take remote name into additional field
                        if ((file.Status != ((long)File.StatusCode.Pending) || (file.Status == ((long)File.StatusCode.Pending)
                            && file.Operation == ((long)File.OperationCode.Download))))
                        {
                            // The current remote name moves into additional1 so that the queued
                            // RenameRemote knows which remote file to rename.
                            file.Additional1 = file.Remote;
                            file.Remote = newName.Name;
                            file.Operation = (long)File.OperationCode.RenameRemote;
                            file.Status = (long)File.StatusCode.Pending;
                        }
                        else
                        {
                            //a pending upload has not been renamed remotely yet, so only a pending rename takes the new name
                            if (file.Operation == (long)File.OperationCode.RenameRemote)
                            {
                                file.Remote = newName.Name;
                            }
                        }

                        StringBuilder sb = new StringBuilder();
                        sb.Append("local");
                        sb.Append(" = @oldlocal");

                        sb.Append(" AND ");
                        sb.Append("parent");
                        sb.Append(" = ");
                        sb.Append((file.Parent as DBFolder).RowId);

                        // Bound before file.Local changes, so the WHERE clause still matches the
                        // row as it is stored.
                        SQLiteParameter oldLocal = new SQLiteParameter("@oldlocal", file.Local);

                        file.Local = newName.Name;

                        string[] fields = null;
                        if (isTemp)
                        {
                            // get the original file size because this is a temp file and we're updating and doing an upload
                            FileInfo newInfo = new FileInfo(newPath);
                            // The length is read from the renamed file on disk, or 0 if that file
                            // is already gone.
                            file.Length = newInfo.Exists ? newInfo.Length : 0;
                            file.Origin = origin;
                            fields = new string[] { "local", "remote", "status", "operation", "additional1", "length", "origin" };
                        }
                        else
                        {
                            fields = new string[] { "local", "remote", "status", "operation", "additional1" };
                        }

                        string sql = file.Update(fields, sb.ToString());
                        // True only when the single matching row was updated.
                        return ExecuteCommand(sql, oldLocal) == 1;
                    }
                }

            }

            return false;
        }

        /// <summary>
        /// Gets the file local.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public FileEntity GetFileLocal(string path, long origin)
        {
            // Resolves a local path to its file row. The directory part selects the folder by
            // local path and origin, and the name part selects the file by local name. Null when
            // either one is unknown.
            FileEntity file = null;
            FileInfo fi = new FileInfo(path);
            if (fi.Directory != null)
            {
                FolderEntity fe = GetFolderByLocalPath(fi.Directory.FullName, origin);
                if (fe != null)
                {
                    file = GetFileLocal((fe as DBFolder).RowId, fi.Name);
                    if (file != null)
                    {
                        // Replaces the parent copy that GetFile loaded with the folder entity this
                        // path resolved to.
                        file.Parent = fe;
                    }
                }
            }
            return file;
        }

        public bool FileChanged(string path, long origin)
        {
            // Handles a local change to a tracked file by queuing an upload. Returns false when
            // the folder or file row is unknown or the update did not hit exactly one row.
            FileInfo fi = new FileInfo(path);
            if (fi.Directory != null)
            {
                FolderEntity fe = GetFolderByLocalPath(fi.Directory.FullName, origin);
                if (fe != null)
                {
                    DBFile file = GetFileLocal((fe as DBFolder).RowId, fi.Name) as DBFile;
                    if (file != null)
                    {
                        // A file that is being transferred, waiting for a remote rename or marked
                        // for remote deletion keeps its state. True is returned so that the change
                        // counts as handled.
                        if (file.Status == (long)File.StatusCode.InProgress)
                        {
                            Logging.LogInformation("DBLayer", "File changed. File operation in progress ignore...");

                            return true;
                        }

                        if (file.Operation == (long)File.OperationCode.RenameRemote
                            && file.Status == (long)File.StatusCode.Pending)
                        {
                            Logging.LogInformation("DBLayer", "File changed. File rename operation in progress ignore...");

                            return true;
                        }

                        if (file.Operation == (long)File.OperationCode.DeleteRemote)
                        {
                            Logging.LogInformation("DBLayer", "File changed. File scheduled for remote deletion ignore...");

                            return true;
                        }




                        StringBuilder sb = new StringBuilder();
                        sb.Append("parent");
                        sb.Append(" = ");
                        sb.Append((fe as DBFolder).RowId);
                        sb.Append(" AND ");
                        sb.Append("local");
                        sb.Append(" = @local");

                        // The file is queued as a pending upload, and lastupdate takes the file's
                        // last write time in UTC.
                        file.Operation = (long)File.OperationCode.Upload;
                        file.LastUpdate = fi.LastWriteTimeUtc;
                        file.Status = (long)File.StatusCode.Pending;

                        // Only the three changed columns are written, matched by parent rowid and
                        // local name.
                        string commandText = file.Update(new string[] { "operation", "status", "lastupdate" }, sb.ToString());

                        SQLiteCommand command = newSQLiteCommand(commandText);
                        command.Parameters.AddWithValue("@local", file.Local);

                        command.Prepare();

                        // No folder status recompute follows this write.
                        return 1 == command.ExecuteNonQuery();
                    }
                }
            }

            return false;

        }

        /// <summary>
        /// Marks the folder for delete from remote.
        /// </summary>
        /// <param name="remotePath">The path.</param>
        /// <returns></returns>
        public bool MarkFolderForDeleteFromRemote(string remotePath, long origin)
        {
            // Marks the folder found by remote path and origin for remote deletion and sets it
            // Pending.
            return MarkFolderForOperationRemote(remotePath, (long)Folder.OperationCode.DeleteRemote, origin);
        }

        /// <summary>
        /// Marks the file for delete from remote.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <param name="remoteName">Name of the remote.</param>
        /// <returns></returns>
        public bool MarkFileForDeleteFromRemote(string remotePath, string remoteName, long origin)
        {
            // Marks one file, found by its remote folder path and remote name, for remote
            // deletion.
            return MarkFileForOperationRemote(remotePath, remoteName, (long)File.OperationCode.DeleteRemote, origin);
        }

        /// <summary>
        /// Marks the folder for delete from local.
        /// </summary>
        /// <param name="localPath">The path.</param>
        /// <returns></returns>
        public bool MarkFolderForDeleteFromLocal(string localPath, long origin)
        {
            // Marks the folder found by local path for local deletion and sets it Pending.
            return MarkFolderForOperationLocal(localPath, (long)Folder.OperationCode.DeleteLocal, origin);
        }

        public bool IsParentPendingRename(long parentRowId, ref string currentRemotePath, ref string oldRemotePath)
        {
            // Walks from the given folder up through Parent rowids and stops at the first folder
            // that is Pending with RenameRemote. It reports that folder's current remote path and
            // the path kept in Additional1. The walk ends when GetFolderByRow finds no row, as for
            // parent 0 above a top-level folder; in that case both ref values are left unchanged
            // and the result is false.
            bool result = false;
            FolderEntity parent = GetFolderByRow(parentRowId);
            while (parent != null)
            {
                if (parent.Status == (long)Folder.StatusCode.Pending
                                && parent.Operation == (long)Folder.OperationCode.RenameRemote)
                {
                    oldRemotePath = parent.Additional1;
                    currentRemotePath = parent.RemotePath;
                    result = true;
                    break;
                }
                parent = GetFolderByRow(parent.Parent);
            }
            return result;
        }

        public bool MarkFolderForLocalDeleteByRemote(string path, long origin)
        {
            // Marks a folder, found by remote path, and the files directly inside it for local
            // deletion, all in one transaction. Status is not changed.
            FolderEntity folder = GetFolderByRemotePath(path, origin);
            if (folder != null)
            {
                if (_connection != null)
                {
                    trans = _connection.BeginTransaction();
                    StringBuilder sb = new StringBuilder();
                    sb.Append("UPDATE ");
                    sb.Append("folder");
                    sb.Append(" SET ");
                    sb.Append("operation");
                    sb.Append(" = ");
                    sb.Append((long)Folder.OperationCode.DeleteLocal);
                    sb.Append(" WHERE ");
                    sb.Append("rowid");
                    sb.Append(" = ");
                    sb.Append((folder as DBFolder).RowId);


                    // The folder update must change exactly one row before the files are touched.
                    if (ExecuteCommand(sb.ToString()) == 1)
                    {
                        sb = new StringBuilder();
                        sb.Append("UPDATE ");
                        sb.Append("file");
                        sb.Append(" SET ");
                        sb.Append("operation");
                        sb.Append(" = ");
                        sb.Append((long)Folder.OperationCode.DeleteLocal);
                        sb.Append(" WHERE ");
                        sb.Append("parent");
                        sb.Append(" = ");
                        sb.Append((folder as DBFolder).RowId);

                        // At least 0 accepts a folder with no files; only a failed statement (-1)
                        // falls through to the rollback.
                        if (ExecuteCommand(sb.ToString()) >= 0)
                        {
                            trans.Commit();
                            trans.Dispose();
                            trans = null;
                            return true;
                        }
                    }

                    // Reached when either update fails, so nothing from this call remains.
                    trans.Rollback();
                    trans.Dispose();
                    trans = null;
                }
            }



            return false;
        }

        internal bool MarkFolderForOperationRemote(string remotePath, long operation, long origin)
        {
            // Passes local = false, so the path is matched against the remotepath column.
            return MarkFolderForOperation(remotePath, operation, false, origin);
        }

        internal bool MarkFolderForOperationLocal(string remotePath, long operation, long origin)
        {
            // Passes local = true, so the path is matched against the localpath column despite the
            // parameter name.
            return MarkFolderForOperation(remotePath, operation, true, origin);
        }

        /// <summary>
        /// Marks the folder found by its remote path for local deletion.
        /// </summary>
        /// <param name="remotePath">The path.</param>
        /// <returns></returns>
        public bool MarkFolderForDeleteFromRemotePath(string remotePath, long origin)
        {
            // Sets DeleteLocal on the folder found by its remote path.
            return MarkFolderForOperation(remotePath, (long)Folder.OperationCode.DeleteLocal, false, origin);
        }

        /// <summary>
        /// Marks the folder for the given operation.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        internal bool MarkFolderForOperation(string path, long operation, bool local, long origin)
        {
            // The local flag chooses whether path is matched against localpath or remotepath. A
            // missing folder returns false.
            FolderEntity folder = local ? GetFolderByLocalPath(path, origin) : GetFolderByRemotePath(path, origin);
            if (folder != null)
            {
                folder.Operation = operation; ;
                // Every marked operation starts out Pending.
                folder.Status = (long)Folder.StatusCode.Pending;

                StringBuilder sb = new StringBuilder();
                sb.Append("rowid");
                sb.Append(" = ");
                sb.Append((folder as DBFolder).RowId);

                // At least 0 counts a statement that matched no row as success; only -1 from a
                // failed statement returns false.
                if (ExecuteCommand((folder as DBFolder).Update(
                    new string[] { "operation", "status" }, sb.ToString())) >= 0)
                {
                    // Remote-only folders can have an empty local path, which has nothing on disk
                    // to refresh.
                    if (folder.LocalPath.Length > 0)
                    {
                        DataModelUtilities.UpdateExplorerObject(folder.LocalPath);
                    }

                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Gets the next folder.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="operation">The operation.</param>
        /// <param name="origin">The origin.</param>
        /// <returns></returns>
        public FolderEntity GetNextFolder(long status, long operation, long origin, int timeout)
        {
            // timeout is in seconds; 0 turns the age filter off.
            return GetNextFolder(status, operation, origin, new TimeSpan(0, 0, timeout));
        }

        /// <summary>
        /// Gets the next folder.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="operation">The operation.</param>
        /// <param name="origin">The origin.</param>
        /// <returns></returns>
        public FolderEntity GetNextFolder(long status, long operation, long origin, TimeSpan t)
        {
            FolderEntity folder = null;
            // Held for the whole query, so reading the next queued folder does not interleave with
            // the inserts in AddFile and AddFolder, which take the same lock.
            lock (DBQueueProvider._bufferLock)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT ");
                sb.Append(FolderFields);
                sb.Append(" FROM ");
                sb.Append("folder");
                sb.Append(" WHERE ");
                sb.Append("status");
                sb.Append(" = ");
                sb.Append(status);
                // -1 means any operation; status and origin are always filtered.
                if (!operation.Equals(-1))
                {
                    sb.Append(" AND ");
                    sb.Append("operation");
                    sb.Append(" = ");
                    sb.Append(operation);
                }
                sb.Append(" AND ");
                sb.Append("origin");
                sb.Append(" = ");
                sb.Append(origin);

                // The whole time span counts, so 60 s filters as well as 30 s.
                if (t.TotalSeconds > 0)
                {
                    sb.Append(" AND ");
                    sb.Append("lastupdate");
                    sb.Append(" <= ");
                    // The cutoff is a UTC file time, as LastUpdate stores it. Example: now 12:00:30
                    // with t = 30 s gives the file time of 12:00:00.
                    DateTime thresholdDate = DateTime.Now - t;
                    sb.Append(thresholdDate.ToFileTimeUtc());
                }

                SQLiteCommand command = newSQLiteCommand(sb.ToString());

                command.Prepare();
                SQLiteDataReader reader = command.ExecuteReader();
                // Only the first returned row is used; null when nothing matches.
                if (reader.HasRows)
                {
                    if (reader.Read())
                    {
                        folder = new DBFolder(reader);
                    }
                }
            }
            return folder;
        }


        /// <summary>
        /// Marks the file for operation remote.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <param name="remoteName">Name of the remote.</param>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        internal bool MarkFileForOperationRemote(string remotePath, string remoteName, long operation, long origin)
        {
            // Queues one file, found by remote folder path and remote name, for the given
            // operation as Pending and clears its error. True also when no file row matched; false
            // only for an unknown folder or a failed statement.
            bool returnResult = false;
            FolderEntity folder = GetFolderByRemotePath(remotePath, origin);
            if (folder != null)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("UPDATE ");
                sb.Append("file");
                sb.Append(" SET ");
                sb.Append("operation");
                sb.Append(" = ");
                sb.Append(operation);
                sb.Append(", ");
                sb.Append("status");
                sb.Append(" = ");
                sb.Append((long)File.StatusCode.Pending);
                sb.Append(", ");
                sb.Append("error");
                sb.Append(" = ");
                sb.Append(0);
                sb.Append(" WHERE ");
                sb.Append("parent");
                sb.Append(" = ");
                sb.Append((folder as DBFolder).RowId.ToString());
                sb.Append(" AND ");
                sb.Append("remote");
                sb.Append(" = @remote");

                returnResult = ExecuteCommand(sb.ToString(), new SQLiteParameter("@remote", remoteName)) >= 0;
            }
            return returnResult;
        }

        public bool Remove(string path, long origin)
        {
            // Deletes the file row for a local path. True also when no row matched; false for an
            // unknown folder or a failed statement.
            bool result = false;
            FileInfo fi = new FileInfo(path);
            if (fi.Directory != null)
            {
                FolderEntity fe = GetFolderByLocalPath(fi.Directory.FullName, origin);
                if (fe != null)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("DELETE FROM ");
                    sb.Append("file");
                    sb.Append(" WHERE ");
                    sb.Append("parent");
                    sb.Append(" = ");
                    sb.Append((fe as DBFolder).RowId);
                    sb.Append(" AND ");
                    sb.Append("local");
                    sb.Append(" = @local");

                    result = ExecuteCommand(sb.ToString(), new SQLiteParameter("@local", fi.Name)) >= 0;
                    // The status recompute starts at the parent of the folder that held the file,
                    // and it is skipped when that folder is top-level (Parent 0).
                    if (fe.Parent != 0)
                    {
                        UpdateFolderStatus(GetFolderByRow(fe.Parent));
                    }

                }
            }
            return result;
        }

        public bool Remove(FileEntity file)
        {
            // Deletes a file row by parent and name, using the local name when the entity was
            // loaded with one and the remote name otherwise.
            DBFile f = file as DBFile;
            StringBuilder sb = new StringBuilder();
            sb.Append(" DELETE FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            if (f.Raw.ContainsKey("local"))
                sb.Append("local");
            else
                sb.Append("remote");
            sb.Append(" = @name");
            SQLiteParameter name;
            if (f.Raw.ContainsKey("local"))
                name = new SQLiteParameter("@name", file.Local);
            else
                name = new SQLiteParameter("@name", file.Remote);
            sb.Append(" AND ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append((f.Parent as DBFolder).RowId);

            bool result = false;

            // At least one row must be deleted before the parent folder's status is recomputed;
            // otherwise the result is false.
            if (ExecuteCommand(sb.ToString(), name) > 0)
            {
                UpdateFolderStatus(f.Parent);
                result = true;
            }
            return result;
        }

        public bool Update(FolderEntity folder, params string[] fields)
        {
            // A folder written as Synced has its operation reset to None and its additional1
            // emptied. Both columns are added to the field list if the caller left them out.
            // Example: Update(folder, "status") on a synced folder writes status, operation and
            // additional1.
            bool colOp = false, colAddit = false;
            if (folder.Status == (long)Folder.StatusCode.Synced)
            {
                folder.Operation = (long)Folder.OperationCode.None;
                (folder as DBFolder).Additional1 = string.Empty;
                foreach (var item in fields)
                {
                    if (item == "operation")
                    {
                        colOp = true;
                        break;
                    }
                }
                if (!colOp)
                {
                    var fl = new List<string>(fields);
                    fl.Add("operation");
                    fields = fl.ToArray();
                }
                foreach (var item in fields)
                {
                    if (item == "additional1")
                    {
                        colAddit = true;
                        break;
                    }
                }
                if (!colAddit)
                {
                    var fl = new List<string>(fields);
                    fl.Add("additional1");
                    fields = fl.ToArray();
                }
            }
            else
            {
                // For a folder that is not synced, colAddit is set only when additional1 is
                // written with a value, as during a rename. In the synced branch above, it ends
                // true only when the caller listed additional1 itself.
                foreach (var item in fields)
                {
                    if (item == "additional1" && !string.IsNullOrEmpty((folder as DBFolder).Additional1))
                    {
                        colAddit = true;
                        break;
                    }
                }
            }

            // The row is matched by rowid alone.
            string parentQuery = "rowid" + " = " + (folder as DBFolder).RowId;
            if (ExecuteCommand((folder as DBFolder).Update(fields, parentQuery.ToString())) > 0)
            {
                // colAddit decides where the upward status recompute starts: at this folder
                // normally, at its parent when a non-empty additional1 was written.
                // UpdateFolderStatus returns at once for a folder that is Pending with Upload or
                // RenameRemote, so starting at the parent lets the walk proceed past such a
                // folder.
                if (!colAddit)
                    UpdateFolderStatus(folder);
                else
                    UpdateFolderStatus(GetFolderByRow(folder.Parent));
                return true;
            }
            return false;
        }

        public bool UpdateFromRename(FolderEntity folder, params string[] fields)
        {
            // Writes the listed columns without Update's clean-up for synced folders, then
            // recomputes from the parent and refreshes the shell view of the folder.
            string parentQuery = "rowid" + " = " + (folder as DBFolder).RowId;
            if (ExecuteCommand((folder as DBFolder).Update(fields, parentQuery.ToString())) > 0)
            {

                UpdateFolderStatus(GetFolderByRow(folder.Parent));
                DataModelUtilities.UpdateExplorerObject(folder.LocalPath);
                return true;
            }
            return false;
        }

        public bool Update(FileEntity file, string[] fields, bool forceRemote)
        {
            // Updates a file row matched by remote name and parent rowid rather than by rowid.
            DBFile f = file as DBFile;
            bool update = false;

            // The parent folder is re-read by rowid. If its row is gone, nothing is written and
            // the result is false.
            DBFolder folder = GetFolderByRow((file.Parent as DBFolder).RowId) as DBFolder;
            if (folder != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("remote");
                sb.Append(" = @remote");
                sb.Append(" AND ");
                sb.Append("parent");
                sb.Append(" = ");
                // The raw parent value may be the folder entity or the stored rowid, depending on
                // how the DBFile was filled, so both forms are handled.
                sb.Append((f.ToObject("parent") is FolderEntity) ? (f.Parent as DBFolder).RowId : f.ToLong("parent"));

                update = ExecuteCommand(f.Update(fields, sb.ToString()), new SQLiteParameter("@remote", file.Remote)) > 0;
            }

            if (update)
            {
                // The status recompute starts at the re-read folder, and OnFileModified receives
                // the caller's entity.
                UpdateFolderStatus(folder);
                if (OnFileModified != null)
                {
                    OnFileModified(file);
                }
            }

            // Track uploads report progress after every update attempt, whether or not a row
            // changed.
            if (file.Origin == (long)Origin.UploadTrack)
            {
                FireMusicEvent();
            }
            return update;
        }

        public bool Update(FileEntity file, params string[] fields)
        {
            DBFile f = file as DBFile;
            bool update = false;

            // Matches the row by rowid, so changes to the local or remote name cannot make the
            // match miss.
            StringBuilder sb = new StringBuilder();
            sb.Append("rowid");
            sb.Append(" = ");
            sb.Append(file.RowId);


            update = ExecuteCommand(f.Update(fields, sb.ToString())) > 0;

            if (update)
            {
                // The recompute starts at the parent entity the file already carries.
                UpdateFolderStatus(file.Parent);
                if (OnFileModified != null)
                {
                    OnFileModified(file);
                }
            }
            else
            {
                Logging.LogDebug0("DBLayer", "DbAccess.Update(FileEntity file, string[] fields): result is 0, UpdateFolderStatus not called");

            }

            if (file.Origin == (long)Origin.UploadTrack)
            {
                FireMusicEvent();
            }

            return update;
        }

        /// <summary>
        /// Fires the music event.
        /// </summary>
        internal void FireMusicEvent()
        {
            // The two count queries run only when someone listens.
            if (OnMusicTrackProgress != null)
            {
                long uploaded = 0L;
                long total = 0L;
                long uploadedBytes = 0L;
                long totalBytes = 0L;
                // Counts and byte totals of synced track uploads and of all track uploads;
                // GetMusicFiles computes them.
                GetMusicFiles(out uploaded, out total, out uploadedBytes, out totalBytes);

                OnMusicTrackProgress(uploaded, total, uploadedBytes, totalBytes);
            }
        }

        public bool UpdateByRemote(FileEntity file, string[] fields)
        {
            // Works like the remote-name Update overload but raises no events. True only when a
            // row changed, after which the parent's status is recomputed.
            DBFile f = file as DBFile;
            FolderEntity parent = GetFolderByRow((file.Parent as DBFolder).RowId);
            if (parent != null)
            {

                StringBuilder sb = new StringBuilder();
                sb.Append("remote");
                sb.Append(" = @remote");

                sb.Append(" AND ");
                sb.Append("parent");
                sb.Append(" = ");
                sb.Append((f.ToObject("parent") is FolderEntity) ? (f.Parent as DBFolder).RowId : f.ToLong("parent"));

                if (ExecuteCommand(f.Update(fields, sb.ToString()), new SQLiteParameter("@remote", f.Remote)) > 0)
                {
                    UpdateFolderStatus(parent);
                    return true;
                }

            }
            return false;
        }

        public FileEntity GetNextFile(long status, long operation)
        {
            // Any origin and no age limit.
            return GetNextFile(status, operation, -1, new TimeSpan(0, 0, 0));
        }

        /// <summary>
        /// Gets the next file.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="operation">The operation.</param>
        /// <param name="origin">The origin.</param>
        /// <returns></returns>
        private FileEntity GetNextFile(long status, long operation, long origin, TimeSpan t)
        {
            DBFile file = null;
            // Held for the whole read so that queue consumers and inserting writers do not
            // interleave.
            lock (DBQueueProvider._bufferLock)
            {

                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT ");
                sb.Append(FileFields);

                sb.Append(" FROM ");
                sb.Append("file");
                sb.Append("  WHERE ");
                sb.Append("status");
                sb.Append(" = ");
                sb.Append(status);
                if (!operation.Equals(-1))
                {
                    sb.Append(" AND ");
                    sb.Append("operation");
                    sb.Append(" = ");
                    sb.Append(operation);
                }
                // -1 for operation or origin drops that filter; status is always filtered.
                if (!origin.Equals(-1))
                {
                    sb.Append(" AND ");
                    sb.Append("origin");
                    sb.Append(" = ");
                    sb.Append(origin);
                }

                // The age filter works as in GetNextFolder: only rows whose lastupdate lies at
                // least t in the past qualify.
                if (t.TotalSeconds > 0)
                {
                    sb.Append(" AND ");
                    sb.Append("lastupdate");
                    sb.Append(" <= ");
                    DateTime thresholdDate = DateTime.Now - t;
                    sb.Append(thresholdDate.ToFileTimeUtc());
                }

                // always order by parent and size
                sb.Append(" ORDER BY ");
                // Example of the order: parent 3 holding files of 10 and 500 bytes and parent 7
                // holding a 1-byte file yield the 10-byte file of parent 3 first.
                sb.Append("parent");
                sb.Append(",");
                sb.Append("length");
                sb.Append(" ASC");

                SQLiteCommand command = newSQLiteCommand(sb.ToString());

                command.Prepare();
                SQLiteDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    if (reader.Read())
                    {
                        file = new DBFile(reader);
                        // The parent rowid from the row is loaded as a full folder, and its RowId
                        // is set from the same number.
                        long parentId = file.ToLong("parent");
                        file.Parent = GetFolderByRow(parentId);
                        (file.Parent as DBFolder).RowId = parentId;
                    }
                }
            }
            return file;
        }


        /// <summary>
        /// Gets the next file.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="operation">The operation.</param>
        /// <param name="origin">The origin.</param>
        /// <returns></returns>
        public FileEntity GetNextFile(long status, long operation, long origin)
        {
            // TimeSpan(0) turns the age filter off.
            return GetNextFile(status, operation, origin, new TimeSpan(0));
        }

        public bool UpdateStatus(FileEntity file, long status)
        {
            // Moving to Synced also clears the error code; any other status writes only the status
            // column. Both paths use the rowid Update, which recomputes folder status and raises
            // OnFileModified.
            file.Status = status;
            if (file.Status == (long)File.StatusCode.Synced)
            {
                file.Error = 0;
                return Update(file, new[] { "status", "error" });
            }
            return Update(file, new[] { "status" });
        }

        public FileEntity AddFileLocal(string path, long length, long operation, long origin)
        {
            // Queues a local file as Pending. The same origin value is used for the file and for
            // finding or creating its folder.
            return AddFile(path, length, operation, (long)File.StatusCode.Pending, true, origin, origin, string.Empty);
        }

        public FileEntity AddSyncedFileLocal(string path, long length)
        {
            // Records a local file that needs no transfer: already Synced, with file origin
            // ImportPhotoVideo and folder origin Local.
            return AddFile(path, length, (long)File.OperationCode.Upload, (long)File.StatusCode.Synced, true, (long)Origin.ImportPhotoVideo, (long)FolderOrigin.Local, string.Empty);
        }

        public FileEntity AddFileLocal(string path, long length, long operation, long origin, string additional1)
        {
            // Same as the first overload, but a newly inserted row also stores the given
            // additional1.
            return AddFile(path, length, operation, (long)File.StatusCode.Pending, true, origin, origin, additional1);
        }

        public FileEntity AddFileRemote(VaultFile f, long operation, long origin)
        {

            // Builds the full remote path from the vault entry. Example: parentPath /docs and name
            // a.txt give /docs/a.txt, while parentPath / gives /a.txt without a doubled slash.
            return AddFile((f.parentPath.Length > 1 ? f.parentPath + "/" + f.name : f.parentPath + f.name)
                , f.size, operation, (long)File.StatusCode.Pending, false, origin, origin, string.Empty);
        }

        public FileEntity AddFile(string path, long length, long operation, long status, bool local,
            long fileOrigin, long folderOrigin, string additional1)
        {
            // Finding and inserting are one step, so two threads cannot add the same row.
            lock (DBQueueProvider._bufferLock)
            {
                FileEntity file = null;
                string parentPath = string.Empty;
                string name;
                // Local paths are split by FileInfo into directory and file name.
                if (local)
                {
                    FileInfo fi = new FileInfo(path);
                    if (fi.Directory != null)
                        parentPath = fi.Directory.FullName;
                    name = fi.Name;
                }
                else
                {
                    // Remote paths are split at the last slash, and a slash at position 0 keeps /
                    // as the parent. Example: /a.txt gives parent / and name a.txt; /docs/a.txt
                    // gives parent /docs.
                    int offset = path.LastIndexOf('/');
                    name = path.Substring(offset + 1);
                    parentPath = path.Substring(0, (offset == 0) ? 1 : offset);
                }
                // The folder is found by local or remote path together with folderOrigin.
                FolderEntity parent = local ? GetFolderByLocalPath(parentPath, folderOrigin)
                    : GetFolderByRemotePath(parentPath, folderOrigin);
                if (parent == null)
                {
                    // A missing parent chain is created. Local folders use folderOrigin, while
                    // AddFolderRemote always creates them with origin Local.
                    parent = local ? AddFolderLocal(parentPath, folderOrigin)
                        : AddFolderRemote(parentPath);
                }

                if (parent != null)
                {
                    // An existing row with this name is returned as it is; the operation, status
                    // and length from the caller are not applied to it.
                    file = local ? GetFileLocal((parent as DBFolder).RowId, name)
                        : GetFileRemote((parent as DBFolder).RowId, name);

                    if (file != null)
                    {
                        file.Parent = parent;
                    }
                    else
                    {
                        DBFile f = new DBFile();
                        // parent is stored as the folder rowid, the form later read back by
                        // ToLong("parent").
                        f.Add("parent", (parent as DBFolder).RowId);

                        f.Operation = operation;
                        f.Status = status;
                        f.Additional1 = additional1;
                        f.Origin = fileOrigin;
                        f.Add(local ? "local" : "remote", name);
                        f.Length = length;

                        // No insert happens when the folder already has a row with this name as
                        // its remote name; f is kept uninserted, and the reload below returns that
                        // existing row instead.
                        if (null == GetFileRemote(((parent as DBFolder).RowId), name))
                        {
                            if (ExecuteCommand(f.SqlInsert) > 0)
                            {
                                file = f;
                                file.Parent = parent;
                            }
                        }
                        else
                        {
                            file = f;
                            file.Parent = parent;
                        }
                    }
                }

                if (file != null)
                {
                    // Reloaded so the returned entity has its rowid and stored defaults. A local
                    // file whose insert a remote row suppressed is that row.
                    file = (local ? GetFileLocal((parent as DBFolder).RowId, name) : null)
                        ?? GetFileRemote((parent as DBFolder).RowId, name);
                    // The status recompute starts at the folder the reloaded row points to.
                    UpdateFolderStatus(file.Parent);

                    // A new or found track upload refreshes the music progress counts.
                    if (file.Origin == (long)Origin.UploadTrack)
                    {
                        FireMusicEvent();
                    }
                }

                // Null when no parent folder could be found or created, or when the insert failed.
                return file;
            }
        }

        internal FileEntity GetFile(long parent, string name, string field)
        {
            // field is written into the SQL text as a column name, and callers pass local or
            // remote. Only the first matching row is used, and its parent is loaded by a separate
            // query.
            DBFile file = null;

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append(parent);

            sb.Append(" AND ");
            sb.Append(field);
            sb.Append(" = @name");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Parameters.AddWithValue("@name", name);

            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    file = new DBFile(reader);
                    file.Parent = GetFolderByRow(parent);
                }
            }

            return file;
        }

        public FileEntity GetFileLocal(long parent, string name)
        {
            // Matches the local name within the folder.
            return GetFile(parent, name, "local");
        }

        internal FileEntity GetFileRemote(long parent, string name)
        {
            // Matches the remote name within the folder.
            return GetFile(parent, name, "remote");
        }

        public List<FileEntity> GetFiles(string parentPath, bool local, long origin)
        {
            // Null when the folder is unknown and an empty list when it has no files. Every file
            // shares the one parent entity.
            List<FileEntity> result = null;

            FolderEntity parent = local ? GetFolderByLocalPath(parentPath, origin) : GetFolderByRemotePath(parentPath, origin);

            if (parent != null)
            {
                result = new List<FileEntity>();

                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT ");
                sb.Append(FileFields);
                sb.Append(" FROM ");
                sb.Append("file");
                sb.Append(" WHERE ");
                sb.Append("parent");
                sb.Append(" = ");
                sb.Append((parent as DBFolder).RowId);

                SQLiteCommand command = newSQLiteCommand(sb.ToString());

                command.Prepare();
                SQLiteDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        DBFile child = new DBFile(reader);
                        child.Parent = parent;

                        result.Add(child);
                    }
                }
            }

            return result;
        }

        public List<FileEntity> GetFilesLocal(string parentPath, long origin)
        {
            return GetFiles(parentPath, true, origin);
        }

        public List<FileEntity> GetFilesRemote(string parentPath, long origin)
        {
            return GetFiles(parentPath, false, origin);
        }

        public List<DBRecord> GetChildren(string localPath, long origin)
        {
            // Null when no folder matches the local path and origin; otherwise its direct files
            // and folders.
            List<DBRecord> result = null;

            FolderEntity parent = GetFolderByLocalPath(localPath, origin);
            if (parent != null)
            {
                result = GetChildren((parent as DBFolder).RowId);
            }
            return result;
        }

        public List<FileEntity> GetChildFiles(string localPath, long origin)
        {
            // Null for an unknown folder; otherwise only the files directly inside it.
            List<FileEntity> result = null;

            FolderEntity parent = GetFolderByLocalPath(localPath, origin);
            if (parent != null)
            {
                result = GetChildFiles((parent as DBFolder).RowId);
            }
            return result;
        }

        public List<FolderEntity> GetChildFolders(string localPath, long origin)
        {
            // Null for an unknown folder; otherwise only its direct child folders.
            List<FolderEntity> result = null;

            FolderEntity parent = GetFolderByLocalPath(localPath, origin);
            if (parent != null)
            {
                result = GetChildFolders((parent as DBFolder).RowId);
            }
            return result;
        }

        private int GetNextNormalizedIndexOf(string filter, ref SQLiteDataReader reader)
        {
            // Finds the next free copy number for names built from filter. From each entry's local
            // name the filter is removed, then the parentheses and the extension, and what is left
            // must parse as an integer. Example: filter report and entry report (3).pdf leave 3
            // with a leading space, which int.TryParse accepts, so max becomes 3 and 4 is
            // returned.
            int max = 0;
            while (reader.HasRows)
            {
                if (reader.Read())
                {
                    DBFile entry = new DBFile(reader);
                    string normalizedName = entry.Local.Replace(filter, "");
                    // An entry whose name is exactly the filter resets max to 0.
                    if (string.IsNullOrEmpty(normalizedName))
                    {
                        max = 0;
                    }
                    else
                    {
                        normalizedName = normalizedName.Replace("(", "");
                        normalizedName = normalizedName.Replace(")", "");

                        // Only the last extension is stripped.
                        string ext = Path.GetExtension(normalizedName);
                        normalizedName = normalizedName.Substring(0, normalizedName.Length - ext.Length);
                        // A leftover that is not a number is no numbered copy and is skipped.
                        int index;
                        if (int.TryParse(normalizedName, out index) && index > max)
                        {
                            max = index;
                        }
                    }
                }
            }
            // One more than the highest number seen, so 1 when no numbered copy exists.
            return max + 1;
        }

        public void GetCountOfFilesPending(ref int pendingUpload, ref int pendingDownload)
        {
            // Counts pending Upload and Download rows, including those in PendingAssembly, grouped
            // by operation. A ref value is written only when its operation has rows, so a count
            // with no rows stays as the caller set it.
            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append("operation");
            sb.Append(", COUNT(*) FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("operation");
            sb.Append(" IN (");
            sb.Append((long)File.OperationCode.Upload);
            sb.Append(",");
            sb.Append((long)File.OperationCode.Download);
            sb.Append(")");

            sb.Append(" AND ");
            sb.Append("status");
            sb.Append(" IN (");
            sb.Append((long)File.StatusCode.Pending);
            sb.Append(",");
            sb.Append((long)File.StatusCode.PendingAssembly);
            sb.Append(") GROUP BY ");
            sb.Append("operation");
            sb.Append(" ORDER BY ");
            sb.Append("operation");
            sb.Append(" ASC ");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    // Each group row carries the operation in column 0 and its count in column 1.
                    long operation = reader.GetInt64(0);
                    switch (operation)
                    {
                        case (long)File.OperationCode.Upload:
                            pendingUpload = reader.GetInt32(1);
                            break;
                        case (long)File.OperationCode.Download:
                            pendingDownload = reader.GetInt32(1);
                            break;
                    }
                }
            }
        }



        #region backup filter

        public HashSet<string> GetBackupFiltersByFolder(string parent)
        {
            // Returns the stored filter paths that contain the folder followed by a backslash.
            // Example: parent C:\Data becomes %C:\Data\%, which matches C:\Data\x but not
            // C:\Database\x. SQLite LIKE ignores ASCII case by default.
            HashSet<string> paths = new HashSet<string>();
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT * FROM ");
            sb.Append("backupfilters");
            sb.Append(" WHERE ");
            sb.Append("path");
            sb.Append(" LIKE @pattern");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Parameters.AddWithValue("@pattern", "%" + (parent.EndsWith(@"\") ? parent : parent + @"\") + "%");

            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    paths.Add(new DBBackupFolderFilter(reader).Path);
                }
            }
            return paths;
        }

        public bool AddBackupFilter(string path)
        {
            // True only when exactly one row was inserted.
            return ExecuteCommand(new DBBackupFolderFilter(path).SqlInsert) == 1;
        }

        public bool DeleteBackupFilter(string path)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("DELETE FROM ");
            sb.Append("backupfilters");
            sb.Append(" WHERE ");
            sb.Append("path");
            sb.Append("=@path");

            // Deletes the filter with exactly this path; true when one row was removed.
            return ExecuteCommand(sb.ToString(), new SQLiteParameter("@path", path)) == 1;
        }

        public int DeleteBackupFiltersFromParent(string parent)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("DELETE FROM ");
            sb.Append("backupfilters");
            sb.Append(" WHERE ");
            sb.Append("path");
            sb.Append(" LIKE @pattern");

            // Deletes every filter matching the same pattern as GetBackupFiltersByFolder. Returns
            // the number removed, or -1 on failure.
            return ExecuteCommand(sb.ToString(),
                new SQLiteParameter("@pattern", "%" + (parent.EndsWith(@"\") ? parent : parent + @"\") + "%"));
        }
        #endregion
        public int GetCountOfNormalizedEntriesLike(string filter, string folder)
        {
            // ! is the escape character in the LIKE clause, so it is doubled first, and then each
            // _ is escaped so that it matches a literal underscore instead of any single
            // character. The order matters: escaping _ first would get its new ! doubled again.
            // Example: a_b! becomes a!_b!!.
            string processedFilter = filter.Replace("!", "!!");
            processedFilter = processedFilter.Replace("_", "!_");

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("local");
            sb.Append(" LIKE ");
            sb.Append("@pattern");
            sb.Append(" escape '!'");
            sb.Append(" AND ");
            sb.Append("parent");
            sb.Append("=");
            sb.Append("@parent");
            // Sorted by local name, descending. The method returns the next free copy number
            // computed by GetNextNormalizedIndexOf.
            sb.Append(" ORDER BY local DESC");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Parameters.AddWithValue("@pattern", "%" + processedFilter + "%");
            // folder is bound as the parent rowid value.
            command.Parameters.AddWithValue("@parent", folder);
            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();
            return GetNextNormalizedIndexOf(filter, ref reader);
        }

        public List<DBRecord> GetChildren(long parent)
        {
            // Files come first, then folders, in one list of base records.
            List<DBRecord> result = new List<DBRecord>();

            List<FileEntity> files = GetChildFiles(parent);
            foreach (var f in files)
            {
                result.Add(f as DBFile);
            }

            List<FolderEntity> folders = GetChildFolders(parent);
            foreach (var f in folders)
            {
                result.Add(f as DBFolder);
            }

            return result;
        }

        public List<FileEntity> GetChildFiles(long parent)
        {
            // Files directly under the given folder rowid; their Parent is not loaded.
            List<FileEntity> result = new List<FileEntity>();

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append(parent);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result.Add(new DBFile(reader));
                }
            }
            return result;
        }

        public List<FolderEntity> GetChildFolders(long parent)
        {
            // Direct child folders of the given rowid, built with the full folder column list.
            List<FolderEntity> result = new List<FolderEntity>();

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(FolderFields);
            sb.Append(" FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append(parent);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();
            while (reader.HasRows)
            {
                if (reader.Read())
                {
                    result.Add(new DBFolder(reader));
                }
            }
            return result;
        }

        /// <summary>
        /// Updates the file progress.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="progress">The progress.</param>
        /// <returns></returns>
        public bool UpdateFileProgress(FileEntity file, long progress, long size)
        {
            // Writes progress and length by rowid and raises OnFileModified on success. No folder
            // status recompute follows.
            file.Progress = progress;
            file.Length = size;

            string sqlCommand = (file as DBFile).Update(
                "file",
                new string[] { "length", "progress" }, "rowid=" + (file as DBFile).RowId);



            SQLiteCommand command = newSQLiteCommand(sqlCommand);
            command.Prepare();

            // True only when exactly one row changed.
            if (command.ExecuteNonQuery() == 1)
            {
                if (OnFileModified != null)
                {
                    OnFileModified(file);
                }
                return true;
            }

            return false;
        }

        public FileEntity GetMatchingRenamedFileLocal(long parent, string orignalname, string hash)
        {
            // Finds a file in the folder that has the same content hash and whose additional1
            // holds the given original name. additional1 is the column where a queued rename keeps
            // the previous remote name.
            DBFile file = null;

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append(parent);

            sb.Append(" AND ");
            sb.Append("hash");
            sb.Append(" = @hash");

            sb.Append(" AND ");
            sb.Append("additional1");
            sb.Append(" = @additional");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Parameters.AddWithValue("@hash", hash);
            command.Parameters.AddWithValue("@additional", orignalname);

            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    file = new DBFile(reader);
                    file.Parent = GetFolderByRow(parent);
                }
            }

            return file;
        }

        public FileEntity GetMatchingRenamedFileLocal(string parent, string originalname, string hash, long origin)
        {
            // The folder is found by remote path, and the file by hash and by the name stored in
            // additional1.
            FileEntity file = null;

            DBFolder folder = GetFolderByRemotePath(parent, origin) as DBFolder;
            if (folder != null)
            {
                file = GetMatchingRenamedFileLocal(folder.RowId, originalname, hash);
                if (file != null)
                {
                    file.Parent = folder;
                }
            }
            return file;
        }

        public FileEntity GetFileLocal(string parent, string name, long origin)
        {
            // parent is a remote folder path here, while name is matched against the local file
            // name.
            FileEntity file = null;

            DBFolder folder = GetFolderByRemotePath(parent, origin) as DBFolder;
            if (folder != null)
            {
                file = GetFileLocal(folder.RowId, name);
                if (file != null)
                {
                    file.Parent = folder;
                }
            }
            return file;
        }

        public FileEntity GetFileRemote(string parent, string name, long origin)
        {
            // Both the folder path and the file name are remote here.
            FileEntity file = null;

            DBFolder folder = GetFolderByRemotePath(parent, origin) as DBFolder;
            if (folder != null)
            {
                file = GetFileRemote(folder.RowId, name);
                if (file != null)
                {
                    file.Parent = folder;
                }
            }
            return file;
        }

        public FolderEntity AddFolderLocal(string path)
        {
            // Registers a local folder chain with origin Local.
            return AddFolderForSync(path, "localpath");
        }

        public FolderEntity AddFolderLocal(string path, long origin)
        {
            // Registers a local folder chain with the caller's origin.
            return AddFolder(path, "localpath", origin);
        }

        public FolderEntity AddFolderRemote(string path)
        {
            // Registers a remote folder chain with origin Local.
            return AddFolderForSync(path, "remotepath");
        }

        internal FolderEntity AddFolderForSync(string path, string field)
        {
            // Every folder added through here has origin Local.
            return AddFolder(path, field, (long)FolderOrigin.Local);
        }

        public FolderEntity AddFolderRemote(string remotePath, string localPath)
        {
            // Ensures that the remote folder exists and, if it has no local path yet, stores the
            // given one. An existing local path is left alone. Null when the folder could not be
            // created or the update failed.
            FolderEntity result = AddFolderForSync(remotePath, "remotepath");
            if (result != null && result.LocalPath.Length == 0)
            {
                result.LocalPath = localPath;
                if (!Update(result, new string[] { "localpath" }))
                {
                    result = null;
                }
            }
            return result;
        }

        public FileEntity AddFileForUpload(string path, long origin)
        {
            // An already tracked file is returned as it is. A new file is queued as a Pending
            // upload with its current size; FileInfo.Length throws if the file does not exist.
            FileEntity file = GetFileLocal(path, origin);
            if (file == null)
            {
                FileInfo fi = new FileInfo(path);
                // Backup uploads first create their folder chain with the backup origin.
                if ((long)Origin.UploadBackup == origin)
                {
                    AddFolderLocal(fi.Directory.FullName, origin);
                }

                file = AddFileLocal(path, fi.Length, (long)File.OperationCode.Upload, origin);
            }

            return file;

        }

        public FileEntity AddTempFileForProcessing(string path, long origin)
        {
            // A new temp file row is inserted as Pending and then set to Synced. An existing row
            // is returned unchanged.
            FileEntity file = GetFileLocal(path, origin);
            if (file == null)
            {
                file = AddFileLocal(path, 0, (long)File.OperationCode.TempFile, origin);
                if (file != null)
                {
                    file.Status = (long)File.StatusCode.Synced;
                    this.Update(file, new string[] { "status" });
                }
            }

            return file;
        }

        public bool PurgeTempFiles()
        {
            // Deletes all temp file rows; true when at least one was deleted.
            StringBuilder sb = new StringBuilder();

            sb.Append("DELETE FROM ");
            sb.Append("file");

            sb.Append(" WHERE ");
            sb.Append("operation");
            sb.Append(" = ");
            sb.Append((long)File.OperationCode.TempFile);

            return ExecuteCommand(sb.ToString()) > 0;
        }

        public void GetTempFilesForProcessing(ref List<FileEntity> Files)
        {
            // The caller's list is cleared and refilled with every temp file row, each with its
            // parent folder loaded.
            Files.Clear();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("operation");
            sb.Append(" = ");
            sb.Append((long)File.OperationCode.TempFile);


            SQLiteCommand command = newSQLiteCommand(sb.ToString());

            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    DBFile f = new DBFile(reader);
                    long parentId = f.ToLong("parent");
                    f.Parent = GetFolderByRow(parentId);
                    (f.Parent as DBFolder).RowId = parentId;

                    Files.Add(f);
                }
            }
            reader.Dispose();
        }

        public FileEntity FindTempFile(string path)
        {
            // Finds a temp row by the marker that PrepareTempFileForUpload writes into
            // additional1. If several rows match, the last one read wins.
            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("additional1");
            sb.Append(" = ");
            sb.Append("@additional");


            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Parameters.AddWithValue("@additional", "TEMP_FILE_RENAME:" + path);

            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();
            DBFile file = null;
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    file = new DBFile(reader);
                    long parentId = file.ToLong("parent");
                    file.Parent = GetFolderByRow(parentId);
                    (file.Parent as DBFolder).RowId = parentId;
                }
            }
            reader.Dispose();

            return file;
        }

        public bool PrepareTempFileForUpload(string tempPath, string targetPath, long origin)
        {
            // Ties a temp file row to the file it will become. The row takes the target's length
            // and a TEMP_FILE_RENAME: marker followed by the target path, which FindTempFile
            // searches for later.
            bool result = false;
            FileInfo targetNameInfo = new FileInfo(targetPath);

            // Backup uploads first get the target's folder chain through AddFolderForBackup.
            if ((long)Origin.UploadBackup == origin)
            {
                AddFolderForBackup(targetNameInfo.Directory.FullName);
            }

            FileEntity temp = GetFileLocal(tempPath, origin);
            if (temp != null)
            {
                // The target's size is read from disk, so the target must already exist.
                temp.Length = targetNameInfo.Length;
                temp.Additional1 = "TEMP_FILE_RENAME:" + targetPath;
                // False when the temp path has no row or the update hit no row.
                result = Update(temp, new string[] { "length", "additional1" });
            }

            return result;
        }

        /// <summary>
        /// Checks whether the path is tied to one of the watchers.
        /// </summary>
        /// <param name="watchers"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool FolderIsWatcher(ref List<WatcherEntity> watchers, string path)
        {
            // Exact, case-sensitive comparison of each watcher path with path.
            var result = false;
            watchers.ForEach((w)
                =>
            {
                if (w.Path == path)
                    result = true;
            }
             );

            return result;
        }

        public FolderEntity AddFolderForBackup(string path)
        {
            // Registers a folder and its ancestors, up to the nearest watched folder, for backup.
            // A null or empty path throws.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");
            Logging.LogDebug0("DBLayer", "Entering AddFolderForBackup( " + path + " )");

            // A track-upload folder at the same path is removed first, together with its files and
            // subfolders, before the backup entry is set up.
            DBFolder folder = GetFolderByLocalPath(path, (long)FolderOrigin.UploadTrack) as DBFolder;
            if (folder != null)
            {
                RemoveFolder(folder.RowId);
            }

            // An existing backup folder is returned without changes.
            folder = GetFolderByLocalPath(path, (long)FolderOrigin.UploadBackup) as DBFolder;
            if (folder == null)
            {
                Logging.LogDebug0("DBLayer", "AddFolderForBackup(" + path + ") called");

                DirectoryInfo runner = new DirectoryInfo(path);
                List<DirectoryInfo> runnerFolders = new List<DirectoryInfo>();
                List<WatcherEntity> watchers = GetWatchers();
                Logging.LogDebug0("DBLayer", "Watcher list: count = " + watchers.Count.ToString());
                // With no watchers, only the folder itself is added. Otherwise ancestors are
                // collected top-down until a watcher path is reached. Example: watcher C:\Photos
                // and path C:\Photos\2020\Trip give C:\Photos, C:\Photos\2020 and
                // C:\Photos\2020\Trip; with no matching watcher the walk goes up to the drive
                // root.
                if (watchers.Count == 0)
                {
                    runnerFolders.Insert(0, runner);
                }
                else
                {
                    watchers.ForEach((w) => Logging.LogDebug0("DBLayer", w.Path == null ? "<NULL>" : w.Path));
                    while (runner != null)
                    {
                        runnerFolders.Insert(0, runner);


                        if (FolderIsWatcher(ref watchers, runner.FullName))
                            runner = null;
                        else
                            runner = runner.Parent;
                    }
                }
                Logging.LogDebug0("DBLayer", "runner's folders: count = " + runnerFolders.Count.ToString());
                runnerFolders.ForEach((f) => Logging.LogDebug0("DBLayer", f.FullName == null ? "<NULL>" : f.FullName));


                // 0 is the parent of the topmost folder in the chain.
                long parent = 0;

                foreach (DirectoryInfo fi in runnerFolders)
                {
                    folder = GetFolderByLocalPath(fi.FullName, (long)FolderOrigin.UploadBackup) as DBFolder;
                    if (folder == null)
                    {
                        folder = new DBFolder();
                        folder.Origin = (long)FolderOrigin.UploadBackup;
                        folder.LocalPath = fi.FullName;
                        // Remote path with the root prefix; a trailing slash is trimmed unless the
                        // path is just /.
                        string rem = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(fi.FullName, true);
                        if (rem.Length > 1 && rem.EndsWith("/"))
                        {
                            rem = rem.Substring(0, rem.Length - 1);
                        }
                        folder.RemotePath = rem;
                        folder.Status = (long)Folder.StatusCode.Pending;
                        folder.Operation = (long)Folder.OperationCode.Upload;
                        folder.Parent = parent;
                        Logging.LogDebug0("DBLayer", "Creating folder [loop]: " + folder.LocalPath);

                        if (ExecuteCommand(folder.InsertSql) > 0)
                        {
                            // Reloaded to get the rowid that the next level needs as its parent.
                            folder = GetFolderByLocalPath(fi.FullName, (long)FolderOrigin.UploadBackup) as DBFolder;
                        }
                    }
                    parent = folder.RowId;
                }

                // If the loop left no folder, this inserts the requested folder directly under the
                // last parent.
                if (folder == null)
                {
                    var result = new DBFolder();
                    result.LocalPath = path;
                    result.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(path, true);
                    result.Status = (long)Folder.StatusCode.Pending;
                    result.Operation = (long)Folder.OperationCode.Upload;
                    result.Origin = (long)FolderOrigin.UploadBackup;
                    result.Parent = parent;
                    Logging.LogDebug0("DBLayer", "Creating folder [null result]: " + result.LocalPath);
                    if (ExecuteCommand(result.Insert("folder")) == 1)
                    {
                        folder = GetFolderByLocalPath(path, (long)FolderOrigin.UploadBackup) as DBFolder;
                    }
                }
                Logging.LogDebug0("DBLayer", "Returning from AddFolderForBackup");

            }

            return folder;
        }

        public void AddFolderForAwaitingProcessing(string path)
        {
            // Adds one top-level folder, a Pending upload with origin AwaitingProcessing, unless
            // that path already has a row with this origin. A null or empty path throws.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");
            Logging.LogDebug0("DBLayer", "Entering AddFolderForAwaitingProcessing( " + path + " )");

            DBFolder folder = GetFolderByLocalPath(path, (long)FolderOrigin.AwaitingProcessing) as DBFolder;
            if (folder == null)
            {
                var result = new DBFolder();
                result.LocalPath = path;
                // Builds the remote path from the local one: colons are removed, a backslash is
                // prepended, and then all backslashes become slashes. Example: C:\In\New becomes
                // /C/In/New.
                result.RemotePath = ("\\" + path.Replace(":", "")).Replace(@"\", "/");
                result.Status = (long)Folder.StatusCode.Pending;
                result.Operation = (long)Folder.OperationCode.Upload;
                result.Origin = (long)FolderOrigin.AwaitingProcessing;
                result.Parent = 0;
                Logging.LogDebug0("DBLayer", "Creating folder [null result]: " + result.LocalPath);
                // The insert result is not checked, and the method returns nothing.
                ExecuteCommand(result.Insert("folder"));
            }
            Logging.LogDebug0("DBLayer", "Returning from AddFolderForBackup");
        }

        internal FolderEntity AddFolder(string path, string field, long origin)
        {
            // Finding and inserting are one step, so two threads cannot add the same row.
            lock (DBQueueProvider._bufferLock)
            {
                // An existing folder for this path, column and origin is returned at once.
                var folder = GetFolderByPath(path, field, origin) as DBFolder;
                if (folder == null)
                {
                    bool isLocalPathField = field == "localpath";
                    if (isLocalPathField)
                    {
                        // For local paths, the folder and all its ancestors are listed top-down,
                        // stopping at the drive root. Example: C:\A\B gives C:\, C:\A and C:\A\B,
                        // and each of them without a row is inserted with the previous one as
                        // parent.
                        DirectoryInfo runner = new DirectoryInfo(path);
                        List<DirectoryInfo> runnerFolders = new List<DirectoryInfo>();
                        while (runner != null)
                        {
                            runnerFolders.Insert(0, runner);
                            runner = DataModelUtilities.IsDriveRoot(runner.FullName) ? null : runner.Parent;
                        }

                        long parent = 0;
                        foreach (DirectoryInfo fi in runnerFolders)
                        {
                            folder = GetFolderByLocalPath(fi.FullName, origin) as DBFolder;
                            if (folder == null)
                            {
                                folder = new DBFolder();
                                folder.LocalPath = DataModelUtilities.NormalizeLocalPath(fi.FullName);
                                folder.Origin = origin;

                                // The root prefix is added for every origin except Local.
                                folder.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(folder.LocalPath, origin != (long)FolderOrigin.Local);
                                // A drive root such as C:\ is stored as synced. Deeper folders are
                                // queued for upload.
                                if (DataModelUtilities.IsDriveRoot(folder.LocalPath))
                                    folder.Status = (long)Folder.StatusCode.Synced;
                                else
                                {
                                    folder.Status = (long)Folder.StatusCode.Pending;
                                    folder.Operation = (long)Folder.OperationCode.Upload;
                                }
                                folder.Parent = parent;

                                if (ExecuteCommand(folder.InsertSql) > 0)
                                {
                                    // Reloaded so that the next level can use the new rowid.
                                    folder = GetFolderByPath(fi.FullName, field, origin) as DBFolder;
                                }
                            }
                            parent = folder.RowId;
                        }
                    }
                    else
                    {
                        // A remote path with no segments, such as /, is stored as one top-level
                        // row with Unknown status.
                        string[] segments = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        if (segments.Length == 0)
                        {
                            // root
                            folder = new DBFolder();
                            folder.Add(field, path);
                            folder.Status = (long)Folder.StatusCode.Unknown;
                            folder.Origin = origin;

                            folder.Parent = 0;

                            ExecuteCommand(folder.InsertSql);
                        }
                        else
                        {
                            // Splitting without removing empty entries turns the leading slash
                            // into an empty first segment that maps to /. Example: /docs/a walks
                            // /, /docs and /docs/a, creating each missing level with Unknown
                            // status under the previous one.
                            string[] folders = path.Split('/');
                            string curPath = "/";
                            long parent = 0;
                            foreach (string partialPath in folders)
                            {
                                curPath = curPath + (curPath.EndsWith("/") ? "" : "/") + partialPath;

                                DBFolder result = GetFolderByRemotePath(curPath, origin) as DBFolder;
                                if (result == null)
                                {
                                    result = new DBFolder();
                                    result.Add(field, curPath);
                                    result.Status = (long)Folder.StatusCode.Unknown;
                                    result.Origin = origin;

                                    result.Parent = parent;

                                    if (ExecuteCommand(result.InsertSql) > 0)
                                    {
                                        result = GetFolderByRemotePath(curPath, origin) as DBFolder;
                                    }
                                }
                                parent = result.RowId;
                            }
                        }
                    }
                    // The final reload by the requested path returns the entity with its rowid, or
                    // null if it is still not found.
                    folder = (isLocalPathField ? GetFolderByLocalPath(path, origin)
                        : GetFolderByRemotePath(path, origin)) as DBFolder;
                }

                return folder;
            }
        }

        public FolderEntity GetFolderByLocalPath(string path, long origin)
        {
            return GetFolderByPath(path, "localpath", origin);
        }

        public FolderEntity GetFolderByRemotePath(string path, long origin)
        {
            return GetFolderByPath(path, "remotepath", origin);
        }

        internal FolderEntity GetFolderByPath(string path, string field, long origin)
        {
            // field is written into the SQL as the column name and origin as a number; only the
            // path is bound.
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(FolderFields);
            sb.Append(" FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append(field);
            sb.Append(" = @path");

            sb.Append(" AND ");
            sb.Append("origin");
            sb.Append(" = ");
            sb.Append(origin);


            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            // Local paths are normalized before binding, the same way AddFolder normalizes them
            // when inserting, so both sides compare equal. Blank and remote paths are bound as
            // given.
            command.Parameters.AddWithValue("@path", field == "localpath" && !String.IsNullOrWhiteSpace(path) ? DataModelUtilities.NormalizeLocalPath(path) : path);
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {

                    // Only the first matching row is returned.
                    return new DBFolder(reader);
                }
            }

            return null;
        }

        public bool MarkFilesForRemovalFromFolder(string path, List<FileEntity> files, long origin)
        {
            // Marks the listed files of a remote folder for local deletion in one transaction.
            // Each file must update exactly one row; any other count rolls everything back and
            // returns false. An empty list commits nothing and returns true.
            DBFolder folder = GetFolderByRemotePath(path, origin) as DBFolder;
            if (folder != null)
            {
                if (_connection != null)
                {
                    trans = _connection.BeginTransaction();
                    StringBuilder sb = new StringBuilder();
                    sb.Append("UPDATE ");
                    sb.Append("file");
                    sb.Append(" SET ");
                    sb.Append("operation");
                    sb.Append(" = ");
                    sb.Append((long)File.OperationCode.DeleteLocal);
                    sb.Append(" WHERE ");
                    sb.Append("parent");
                    sb.Append(" = ");
                    sb.Append(folder.RowId);
                    sb.Append(" AND ");
                    sb.Append("remote");
                    sb.Append(" = @remote");

                    foreach (var f in files)
                    {

                        if (ExecuteCommand(sb.ToString(), new SQLiteParameter("@remote", (f as DBFile).Remote)) != 1)
                        {
                            trans.Rollback();
                            trans.Dispose();
                            trans = null;
                            return false;
                        }
                    }

                    trans.Commit();
                    trans.Dispose();
                    trans = null;

                    return true;

                }
            }
            return false;
        }

        public FolderEntity GetFolderByRow(long id)
        {
            // Loads one folder with all columns, or null. An id of 0, the Parent of a top-level
            // folder, matches no row because SQLite assigns positive rowids, and that ends the
            // upward walks in this class.
            DBFolder folder = null;
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(FolderFields);
            sb.Append(" FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append("rowid");
            sb.Append(" = ");
            sb.Append(id);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    folder = new DBFolder(reader);
                    folder.RowId = id;
                }
            }
            return folder;
        }

        public void SetFolderStatus(FolderEntity folder)
        {
            // Writes status and lastupdate, then recomputes from the children, which may replace
            // the written status with the one the children imply.
            folder.LastUpdate = DateTime.Now;

            StringBuilder sb = new StringBuilder();
            sb.Append("rowid");
            sb.Append(" = ");
            sb.Append((folder as DBFolder).RowId);

            ExecuteCommand((folder as DBFolder).Update(new string[] { "status", "lastupdate" }, sb.ToString()));
            UpdateFolderStatus(folder);
        }

        public void SetCurrentFolderStatus(FolderEntity folder)
        {
            // Writes status and lastupdate without recomputing, then reports the status through
            // OnRootStatus whether or not the folder is top-level.
            folder.LastUpdate = DateTime.Now;

            StringBuilder sb = new StringBuilder();
            sb.Append("rowid");
            sb.Append(" = ");
            sb.Append((folder as DBFolder).RowId);

            ExecuteCommand((folder as DBFolder).Update(new string[] { "status", "lastupdate" }, sb.ToString()));

            if (OnRootStatus != null)
            {
                OnRootStatus(folder.Status);
            }
        }

        public void UpdateFolderStatus(FolderEntity folder)
        {
            // Null is ignored.
            if (folder != null)
            {
                // A folder that is Pending with Upload or RenameRemote is left as it is, and none
                // of its ancestors are recomputed.
                if (folder.Operation == (long)Folder.OperationCode.RenameRemote
                    || folder.Operation == (long)Folder.OperationCode.Upload)
                {
                    if (folder.Status == (long)Folder.StatusCode.Pending)
                    {
                        return;
                    }
                }


                // A top-level folder reports its status before the recompute. The counting
                // overload reports again if the status changes, unless the folder is queued for
                // remote deletion.
                if (folder.Parent == 0 && OnRootStatus != null)
                {
                    OnRootStatus(folder.Status);
                }
                DBFolder current = folder as DBFolder;
                // One count array serves the whole walk, so counts gathered below carry upward.
                // Example: a folder with one error file adds 1 to the error slot; its parent then
                // adds five synced children, still holds that error count, and becomes Error too.
                long[] tableValues = new long[6];

                do
                {
                    UpdateFolderStatus(current, ref tableValues);
                    // The parent is read with only the minimum columns plus operation, which is
                    // enough for the recompute and the stop test below.
                    current = GetFolderByRow(current.Parent, FolderMinimumFields + ",operation") as DBFolder;
                    if (current != null)
                    {
                        // The walk stops below an ancestor that is Pending with RenameRemote,
                        // leaving that ancestor and everything above it unchanged.
                        if (current.Operation == (long)Folder.OperationCode.RenameRemote && current.Status == (long)Folder.StatusCode.Pending)
                            current = null;
                    }
                } while (current != null);
            }

        }
        /// <summary>
        /// The caller picks the columns, so the returned folder carries only those; RowId is set
        /// from id.
        /// </summary>
        private FolderEntity GetFolderByRow(long id, string fields)
        {
            DBFolder folder = null;
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(fields);
            sb.Append(" FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append("rowid");
            sb.Append(" = ");
            sb.Append(id);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    folder = new DBFolder(reader);
                    folder.RowId = id;
                }
            }
            return folder;
        }

        public bool RemoveFolder(long rowId)
        {
            bool result = false;
            if (_connection != null)
            {
                // Everything the deletion touches runs in one transaction. An unknown rowid rolls
                // back and returns false.
                trans = _connection.BeginTransaction();
                DBFolder folder = GetFolderByRow(rowId) as DBFolder;
                if (folder == null)
                {
                    Logging.LogDebug0("DBLayer", "null folder, rowId = " + rowId.ToString());
                    trans.Rollback();
                    trans.Dispose();
                    trans = null;
                    return false;
                }

                FolderEntity parentFolder = GetFolderByRow(rowId);
                if (parentFolder != null)
                {
                    // The parent rowid is kept before deletion, for the status recompute
                    // afterwards.
                    long parent = GetFolderByRow(rowId).Parent;
                    // True when at least one row was deleted across files and folders.
                    result = DeleteFolderRecursively(rowId) > 0;
                    if (result)
                    {
                        trans.Commit();
                        trans.Dispose();
                        trans = null;

                        // The recompute runs after the commit, outside the transaction, and is
                        // skipped for a top-level folder.
                        if (parent != 0)
                        {
                            UpdateFolderStatus(GetFolderByRow(parent));
                        }
                    }
                    else
                    {
                        trans.Rollback();
                        trans.Dispose();
                        trans = null;
                    }
                }
                else
                {
                    trans.Rollback();
                    trans.Dispose();
                    trans = null;
                }
            }

            return result;
        }

        public int DeleteFolderRecursively(long rowId)
        {
            // Depth first: this folder's files, then each child folder's subtree, then the folder
            // row itself. The result adds up the rows deleted. Example: two files and one empty
            // child folder give 2 + 1 + 1 = 4.
            int result = 0;

            StringBuilder sb = new StringBuilder();
            sb.Append("DELETE FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append(rowId);
            result += ExecuteCommand(sb.ToString());

            sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append("rowid");
            sb.Append(" FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append(rowId);

            // Child rowids are collected before recursing, so this reader is finished before the
            // nested deletes run.
            List<long> ids = new List<long>();
            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    ids.Add((long)reader[0]);
                }
            }

            foreach (long id in ids)
            {
                result += DeleteFolderRecursively(id);
            }

            sb = new StringBuilder();
            sb.Append("DELETE FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append("rowid");
            sb.Append(" = ");
            sb.Append(rowId);
            result += ExecuteCommand(sb.ToString());

            return result;
        }

        public List<FileEntity> GetFiles(long status, long origin)
        {
            // All files with this origin and status, each with its parent folder loaded from the
            // raw parent column.
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");

            sb.Append(" WHERE ");
            sb.Append("origin");
            sb.Append(" = ");
            sb.Append(origin);

            sb.Append(" AND ");
            sb.Append("status");
            sb.Append(" = ");
            sb.Append(status);

            List<FileEntity> files = new List<FileEntity>();

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    DBFile f = new DBFile(reader);
                    f.Parent = GetFolderByRow((long)f.Raw["parent"]);

                    files.Add(f);
                }
            }

            return files;
        }

        internal long GetTableCount(string tableName, string statusField, string originField, long status, long origin)
        {
            // Table and column names are written into the SQL text. Returns the number of rows
            // with this status and origin, or 0 when nothing is read.
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT COUNT(*) FROM ");
            sb.Append(tableName);

            sb.Append(" WHERE ");
            sb.Append(statusField);
            sb.Append(" = ");
            sb.Append(status);

            sb.Append(" AND ");
            sb.Append(originField);
            sb.Append(" = ");
            sb.Append(origin);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    return reader.GetInt64(0);
                }
            }
            return 0;
        }

        public long GetFileCount(long status, long origin)
        {
            // Files with the given status and origin.
            return GetTableCount("file", "status", "origin", status, origin);
        }

        public long GetFolderCount(long status, long origin)
        {
            // Folders with the given status and origin.
            return GetTableCount("folder", "status", "origin", status, origin);
        }

        public void ClearFolderOperation(FolderEntity folder)
        {
            // Clears only the operation column. Status and additional1 are not touched, and no
            // recompute follows.
            folder.Operation = (long)Folder.OperationCode.None;

            StringBuilder sb = new StringBuilder();
            sb.Append("rowid");
            sb.Append(" = ");
            sb.Append((folder as DBFolder).RowId);

            ExecuteCommand((folder as DBFolder).Update(new string[] { "operation" }, sb.ToString()));
        }

        private bool UpdateFolderStatus(FolderEntity folder, ref long[] values)
        {
            // Adds the status counts of this folder's direct child folders and files into values,
            // derives a status from the totals and writes it when it differs. Returns true when it
            // differs, even if the write is skipped.
            DBFolder dbFolder = folder as DBFolder;
            bool returnValue = false;
            ReadStatuses(ref values, (folder as DBFolder).RowId, "folder", "status", "parent");
            ReadStatuses(ref values, (folder as DBFolder).RowId, "file", "status", "parent");

            long status = DetermineStatus(ref values);

            if (status != folder.Status)
            {
                returnValue = true;

                // A folder queued for remote deletion keeps its stored status.
                if (folder.Operation != (long)Folder.OperationCode.DeleteRemote)
                {
                    folder.Status = status;
                    folder.LastUpdate = DateTime.Now;

                    StringBuilder sb = new StringBuilder();
                    sb.Append("rowid");
                    sb.Append(" = ");
                    sb.Append(dbFolder.RowId);

                    // The shell view is refreshed only when exactly one row was written.
                    if (ExecuteCommand(dbFolder.Update(new string[] { "status", "lastupdate" }, sb.ToString())) == 1)
                    {
                        DataModelUtilities.UpdateExplorerObject(folder.LocalPath);
                    }

                    // A top-level folder reports its new status.
                    if (folder.Parent == 0 && OnRootStatus != null)
                    {
                        OnRootStatus(folder.Status);
                    }
                }
            }

            return returnValue;
        }

        internal long DetermineStatus(ref long[] values)
        {
            // Precedence: any error, then anything in progress, then pending assembly, then
            // pending. All zeros also end at Synced. Example: 3 pending and 10 synced give
            // Pending; adding one error gives Error.
            long status = (long)Folder.StatusCode.Synced;
            if (values[INDEX_SQLDB_STATUS_ERROR] > 0)
            {
                status = (long)Folder.StatusCode.Error;

            }
            else if (values[INDEX_SQLDB_STATUS_PROGRESS] > 0)
            {
                status = (long)Folder.StatusCode.InProgress;
            }
            else if (values[INDEX_SQLDB_STATUS_PENDING_ASSEMBLY] > 0)
            {
                status = (long)Folder.StatusCode.PendingAssembly;

            }
            else if (values[INDEX_SQLDB_STATUS_PENDING] > 0)
            {
                status = (long)Folder.StatusCode.Pending;

            }
            else if (values[INDEX_SQLDB_STATUS_SYNCED] > 0)
            {
                status = (long)Folder.StatusCode.Synced;
            }

            return status;
        }

        public long GetPrevailingFileStatus()
        {
            // Prevailing status over the whole file table: error first, then pending, then pending
            // assembly, then synced, and Synced when the table is empty. This order puts pending
            // before pending assembly, unlike DetermineStatus.
            long status = (long)Folder.StatusCode.Synced;
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT COUNT(");
            sb.Append("status");
            sb.Append("), ");
            sb.Append("status");
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" GROUP BY ");
            sb.Append("status");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                Dictionary<long, long> result = new Dictionary<long, long>();
                while (reader.Read())
                {
                    // Keyed by status (column 1), with its count (column 0) as the value.
                    result.Add(reader.GetInt32(1), reader.GetInt32(0));
                }

                if (result.Count > 0)
                {
                    if (result.ContainsKey((long)File.StatusCode.Error))
                    {
                        status = (long)File.StatusCode.Error;
                    }
                    else if (result.ContainsKey((long)File.StatusCode.Pending))
                    {
                        status = (long)File.StatusCode.Pending;
                    }
                    else if (result.ContainsKey((long)File.StatusCode.PendingAssembly))
                    {
                        status = (long)File.StatusCode.PendingAssembly;
                    }
                    else if (result.ContainsKey((long)File.StatusCode.Synced))
                    {
                        status = (long)File.StatusCode.Synced;
                    }
                }
            }

            return status;
        }

        internal void ReadStatuses(ref long[] values, long parent, string table, string statusField, string parentField)
        {
            // Counts the rows of one table whose parent is the given folder, grouped by status,
            // and adds each count to its slot. Values accumulate across calls and are never reset
            // here; status values without a slot are ignored.
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT COUNT(");
            sb.Append(statusField);
            sb.Append("), ");
            sb.Append(statusField);
            sb.Append(" FROM ");
            sb.Append(table);
            sb.Append(" WHERE ");
            sb.Append(parentField);
            sb.Append(" = ");
            sb.Append(parent);
            sb.Append(" GROUP BY ");
            sb.Append(statusField);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    int count = reader.GetInt32(0);
                    if (count > 0)
                    {
                        long statusCode = reader.GetInt32(1);
                        switch (statusCode)
                        {
                            case INDEX_SQLDB_STATUS_PENDING:
                                {
                                    values[INDEX_SQLDB_STATUS_PENDING] += count;
                                    break;
                                }
                            case INDEX_SQLDB_STATUS_PROGRESS:
                                {

                                    values[INDEX_SQLDB_STATUS_PROGRESS] += count;
                                    break;
                                }
                            case INDEX_SQLDB_STATUS_SYNCED:
                                {

                                    values[INDEX_SQLDB_STATUS_SYNCED] += count;
                                    break;
                                }
                            // A row whose status equals Folder.StatusCode.Error is counted in the
                            // error slot.
                            case (long)Folder.StatusCode.Error:
                                {
                                    values[INDEX_SQLDB_STATUS_ERROR] += count;
                                    break;
                                }
                            case INDEX_SQLDB_STATUS_PENDING_ASSEMBLY:
                                {
                                    values[INDEX_SQLDB_STATUS_PENDING_ASSEMBLY] += count;
                                    break;
                                }
                        }
                    }
                }
            }
        }

        public Dictionary<string, FolderEntity> GetFoldersLocal(string path, long origin)
        {
            // Child folders of a local path.
            return GetFolders(path, true, origin);
        }

        public Dictionary<string, FolderEntity> GetFoldersRemote(string path, long origin)
        {
            // Child folders of a remote path.
            return GetFolders(path, false, origin);
        }

        public Dictionary<string, FolderEntity> GetFolders(string path, bool local, long origin)
        {
            // Null when the folder is unknown.
            Dictionary<string, FolderEntity> result = null;

            FolderEntity parent = GetFolderByPath(path, local ? "localpath" : "remotepath", origin);
            if (parent != null)
            {
                result = GetFolders((parent as DBFolder).RowId);
            }
            return result;
        }

        public Dictionary<string, FolderEntity> GetFolders(long rowId)
        {
            // Direct child folders keyed by remote path. A child with an empty remote path is left
            // out, and two children with the same remote path make Dictionary.Add throw.
            Dictionary<string, FolderEntity> result = new Dictionary<string, FolderEntity>();

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append("rowid");
            sb.Append(",");
            sb.Append("localpath");
            sb.Append(",");
            sb.Append("remotepath");
            sb.Append(",");
            sb.Append("status");
            sb.Append(",");
            sb.Append("lastupdate");
            sb.Append(",");
            sb.Append("parent");
            sb.Append(",");
            sb.Append("operation");
            sb.Append(",");
            sb.Append("error");
            sb.Append(" FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" =");
            sb.Append(rowId);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();
            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    DBFolder folder = new DBFolder(reader);
                    if (folder.RemotePath.Length > 0)
                    {
                        result.Add(folder.RemotePath, folder);
                    }
                }
            }

            return result;
        }

        internal string ConstructPath(string[] folders, int count)
        {
            // Joins the first count segments, each with a leading slash; zero segments give /.
            // Example: a, b, c with count 2 give /a/b.
            string result = "";

            for (int i = 0; i < count; i++)
            {
                result += "/" + folders[i];
            }

            if (result.Length == 0)
            {
                result = "/";
            }


            return result;
        }

        public void UpdateFolderRemotePathCascade(FolderEntity folder, string path)
        {
            // Writes path to the folder and ever shorter prefixes to its ancestors. Example:
            // /a/b/c puts /a/b/c on the folder, /a/b on its parent, /a on the grandparent and / on
            // the next one, stopping early when a parent row is missing.
            if (folder != null)
            {
                string[] folders = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = folders.Length; i >= 0; i--)
                {
                    folder.RemotePath = ConstructPath(folders, i);
                    // Each write goes through Update, so a synced folder also gets its operation
                    // and additional1 cleared.
                    Update(folder, new string[] { "remotepath" });

                    folder = GetFolderByRow(folder.Parent);
                    if (folder == null)
                    {
                        break;
                    }
                }
            }
        }

        public long GetRootStatus(string root)
        {
            // Looks up a Local-origin folder by local path; Unknown when it is not tracked.
            FolderEntity folder = GetFolderByLocalPath(root, (long)FolderOrigin.Local);

            return (folder == null) ? (long)Folder.StatusCode.Unknown : folder.Status;
        }

        public FileEntity GetLastModifiedFileByOrigin(long origin)
        {
            // Newest synced file with this origin.
            return GetLastModifiedFile("origin", origin);
        }

        public FileEntity GetLastModifiedFileByOperation(long operation)
        {
            // Newest synced file with this operation.
            return GetLastModifiedFile("operation", operation);
        }

        internal FileEntity GetLastModifiedFile(string field, long value)
        {
            // field is written into the SQL as a column name. The newest Synced row by lastupdate
            // is returned without its parent, or null.
            FileEntity result = null;

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append(field);
            sb.Append(" = ");
            sb.Append(value);
            sb.Append(" AND ");
            sb.Append("status");
            sb.Append(" = ");
            sb.Append((long)File.StatusCode.Synced);
            sb.Append(" ORDER BY ");
            sb.Append("lastupdate");
            sb.Append(" DESC LIMIT 1");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows && reader.Read())
            {
                result = new DBFile(reader);
            }

            return result;
        }

        public List<FileEntity> GetLastModified(long limit)
        {
            // Up to limit Upload or Download rows that are Pending or Synced, newest first. Each
            // one is re-read by rowid so that it carries its parent folder.
            List<FileEntity> result = new List<FileEntity>();

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("operation");
            sb.Append(" IN (");
            sb.Append((long)File.OperationCode.Download);
            sb.Append(",");
            sb.Append((long)File.OperationCode.Upload);
            sb.Append(") AND ");
            sb.Append("status");
            sb.Append(" IN (");
            sb.Append((long)File.StatusCode.Pending);
            sb.Append(",");
            sb.Append((long)File.StatusCode.Synced);
            sb.Append(") ORDER BY ");
            sb.Append("lastupdate");
            sb.Append(" DESC LIMIT ");
            sb.Append(limit);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    FileEntity f = new DBFile(reader);
                    f = GetFile(f.RowId);

                    result.Add(f);
                }

            }
            return result;
        }

        public TodoEntity AddTodo(string data, long operation)
        {
            System.Diagnostics.Trace.WriteLine("Entering DBAccess.AddTodo - " + data);
            System.Diagnostics.Trace.WriteLine("DBAccess.AddTodo - Calling RemoveTodo");
            RemoveTodo(data);
            SqliteDBTodo result = new SqliteDBTodo(data, operation);
            if (ExecuteCommand(result.Insert) > 0)
            {
                System.Diagnostics.Trace.WriteLine("Exiting DBAccess.AddTodo - ExecuteCommand > 0");
                return result;
            }
            System.Diagnostics.Trace.WriteLine("ExitingDBAccess.AddTodo - ExecuteCommand = 0");
            return null;
        }

        public void RemoveTodo(string data)
        {
            // Null or empty data throws.
            if (string.IsNullOrEmpty(data))
                throw new ArgumentNullException("data");
            Logging.LogDebug0("DBLayer", "Entering DBAccess.RemoveTodo( " + data + " )");
            if (_connection != null)
            {
                // The delete runs in its own transaction and is committed whether or not a row
                // matched. Nothing happens while _connection is null.
                trans = _connection.BeginTransaction();

                System.Diagnostics.Trace.WriteLine("Entering DBAccess.RemoveTodo - " + data);
                StringBuilder sb = new StringBuilder();

                sb.Append("DELETE FROM ");
                sb.Append("todo");
                sb.Append(" WHERE ");
                sb.Append("data");
                sb.Append(" = @data  ");

                if (ExecuteCommand(sb.ToString(), new SQLiteParameter("@data", data)) > 0)
                    System.Diagnostics.Trace.WriteLine("Exiting DBAccess.RemoveTodo - ExecuteCommand > 0");
                else
                    System.Diagnostics.Trace.WriteLine("Exiting DBAccess.RemoveTodo - ExecuteCommand = 0");
                trans.Commit();
                trans.Dispose();
                trans = null;
            }
        }

        public List<TodoEntity> GetTodo()
        {
            List<SqliteDBTodo> result = new List<SqliteDBTodo>();
            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append("rowid");
            sb.Append(",");
            sb.Append("operation");
            sb.Append(",");
            sb.Append("data");

            sb.Append(" FROM ");
            sb.Append("todo");
            sb.Append(" ORDER BY ");
            sb.Append("operation");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            while (reader.HasRows)
            {
                if (reader.Read())
                {
                    result.Add(new SqliteDBTodo(reader));
                }
            }
            return JalvaRia.Common.Covariance.ConvertList<SqliteDBTodo, TodoEntity>(result);
        }

        public WatcherEntity AddWatcher(string path)
        {
            Logging.LogDebug0("DBLayer", "Entering AddWatcher");
            // An existing watcher for this path is returned. Otherwise one is inserted and
            // reloaded, so the result carries its rowid.
            WatcherEntity result = GetWatcher(path);
            if (result == null)
            {
                Logging.LogDebug0("DBLayer", "result == null");
                var w = new SqliteWatcher(path);
                if (ExecuteCommand(w.Insert) == 1)
                {
                    result = GetWatcher(path);
                }
            }
            Logging.LogDebug0("DBLayer", "Leaving AddWatcher");

            return result;
        }

        public bool RemoveWatcher(string path)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("DELETE FROM ");
            sb.Append("watcher");
            sb.Append(" WHERE ");
            sb.Append("path");
            sb.Append(" = @path");

            // True only when exactly one watcher with this path was removed.
            return ExecuteCommand(sb.ToString(), new SQLiteParameter("@path", path)) == 1;
        }

        public List<WatcherEntity> GetWatchers()
        {
            // All watchers, with rowid, path and repository.
            List<WatcherEntity> result = new List<WatcherEntity>();

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append("rowid");
            sb.Append(",");
            sb.Append("path");
            sb.Append(",");
            sb.Append("repository");
            sb.Append(" FROM ");
            sb.Append("watcher");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result.Add(new SqliteWatcher(reader));
                }
            }
            return result;
        }

        public WatcherEntity GetWatcher(string path)
        {
            // First watcher with exactly this path, or null.
            WatcherEntity result = null;

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append("rowid");
            sb.Append(",");
            sb.Append("path");
            sb.Append(",");
            sb.Append("repository");
            sb.Append(" FROM ");
            sb.Append("watcher");
            sb.Append(" WHERE ");
            sb.Append("path");
            sb.Append(" = @path");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Parameters.AddWithValue("@path", path);
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    result = new SqliteWatcher(reader);
                }
            }
            return result;
        }

        public void GetFilesForProcessing(ref List<FileEntity> Files, long status, long operation, long origin)
        {
            // The caller's list is cleared and refilled with the files matching all three filters,
            // each with its parent folder loaded.
            Files.Clear();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("status");
            sb.Append(" = ");
            sb.Append(status);

            sb.Append(" AND ");
            sb.Append("operation");
            sb.Append(" = ");
            sb.Append(operation);


            sb.Append(" AND ");
            sb.Append("origin");
            sb.Append(" = ");
            sb.Append(origin);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    DBFile f = new DBFile(reader);
                    long parentId = f.ToLong("parent");
                    f.Parent = GetFolderByRow(parentId);
                    (f.Parent as DBFolder).RowId = parentId;

                    Files.Add(f);
                }
            }
            reader.Dispose();
        }


        public void GetFoldersFromParentPath(ref List<FolderEntity> Folders, string localParentPath, long origin)
        {
            // Fills the caller's list with every folder below the parent at any depth.
            // Path.Combine adds a separator when the path lacks one, so C:\A gives the pattern
            // C:\A\%, which does not match C:\A itself.
            Folders.Clear();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(FolderFields);
            sb.Append(" FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append("localpath");
            sb.Append(" LIKE @pattern");

            sb.Append(" AND ");
            sb.Append("origin");
            sb.Append(" = ");
            sb.Append(origin);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Parameters.AddWithValue("@pattern", Path.Combine(localParentPath, "%"));
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Folders.Add(new DBFolder(reader));
                }
            }
        }

        public void GetFoldersForProcessing(ref List<FolderEntity> Folders, long status, long operation, long origin)
        {
            // The caller's list is cleared and refilled with the folders matching status,
            // operation and origin.
            Folders.Clear();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(FolderFields);
            sb.Append(" FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append("status");
            sb.Append(" = ");
            sb.Append(status);

            sb.Append(" AND ");
            sb.Append("operation");
            sb.Append(" = ");
            sb.Append(operation);

            sb.Append(" AND ");
            sb.Append("origin");
            sb.Append(" = ");
            sb.Append(origin);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Folders.Add(new DBFolder(reader));
                }
            }
        }

        public List<PendingUploadEntity> GetPendingUploads()
        {
            // Every pending upload row, with parent and additional1.
            List<PendingUploadEntity> result = new List<PendingUploadEntity>();
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            sb.Append("rowid");
            sb.Append(",");
            sb.Append("parent");
            sb.Append(",");
            sb.Append("additional1");
            sb.Append(" FROM ");
            sb.Append("pending_uploads");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result.Add(new SqlitePendingUpload(reader));
                }
            }
            return result;
        }

        public bool AddPendingUpload(long parent, string rel)
        {
            // True when one row was inserted; failures are logged and give false.
            SqlitePendingUpload aUpload = new SqlitePendingUpload();
            aUpload.Parent = parent;
            aUpload.Rel = rel;
            try
            {
                return ExecuteCommand(aUpload.Insert("pending_uploads")) == 1;
            }
            catch (Exception e)
            {
                Logging.LogError("DBLayer", "AddPendingUpload", e);
            }
            return false;
        }

        /// <summary>
        /// Gathers the local paths of folders holding pending files and of pending folders,
        /// excluding tracks, and reports whether every such file has an error. OnlyFilesInError
        /// stays true when nothing is pending.
        /// </summary>
        public bool AreTherePendingOperations(ref HashSet<string> folders, out bool OnlyFilesInError, bool excludeUploads)
        {
            OnlyFilesInError = true;
            folders.Clear();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append("origin");
            sb.Append(",");
            sb.Append("error");
            sb.Append(",");
            sb.Append("parent");
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            // Pending files, except those with track-upload origin; excludeUploads also leaves out
            // upload operations.
            sb.Append("status");
            sb.Append(" = ");
            sb.Append((long)File.StatusCode.Pending);
            sb.Append(" AND ");
            sb.Append("origin");
            sb.Append(" <> ");
            sb.Append((long)Origin.UploadTrack);
            if (excludeUploads)
            {
                sb.Append(" AND ");
                sb.Append("operation");
                sb.Append(" != ");
                sb.Append((long)File.OperationCode.Upload);
            }

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();

            bool filesPending = false;
            if (reader.HasRows)
            {
                filesPending = true;

                while (reader.Read())
                {

                    // Each pending file adds its folder's local path, and a single file with error
                    // 0 is enough to clear OnlyFilesInError.
                    DBFile file = new DBFile(reader);
                    FolderEntity fe = GetFolderByRow(file.ToLong("parent"));
                    folders.Add(fe.LocalPath);
                    if (0 == file.ToLong("error"))
                    {
                        OnlyFilesInError = false;
                    }
                }
            }
            reader.Dispose();

            sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append("origin");
            sb.Append(",");
            sb.Append("localpath");
            sb.Append(" FROM ");
            sb.Append("folder");
            sb.Append(" WHERE ");
            sb.Append("status");
            sb.Append(" = ");
            // Pending folders that still have an operation, again without track uploads, add their
            // own local paths.
            sb.Append((long)Folder.StatusCode.Pending);
            sb.Append(" AND ");
            sb.Append("operation");
            sb.Append(" != ");
            sb.Append((long)Folder.OperationCode.None);
            sb.Append(" AND ");
            sb.Append("origin");
            sb.Append(" <> ");
            sb.Append((long)Origin.UploadTrack);

            command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            reader = command.ExecuteReader();
            bool folderPending = false;
            if (reader.HasRows)
            {
                folderPending = true;
                while (reader.Read())
                {
                    DBFolder folder = new DBFolder(reader);
                    folders.Add(folder.LocalPath);
                }
            }
            reader.Dispose();
            // True when either query found rows.
            return filesPending ? true : folderPending;
        }

        public FileEntity GetFile(long rowID)
        {
            // One file by rowid with its parent folder loaded, or null.
            DBFile result = null;
            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(FileFields);
            sb.Append(" FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("rowid");
            sb.Append(" = ");
            sb.Append(rowID);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows && reader.Read())
            {
                result = new DBFile(reader);
                result.Parent = GetFolderByRow(result.ToLong("parent"));
            }

            return result;
        }

        public bool RemoveJob(long parent)
        {
            // True only when exactly one pending upload row for this parent was removed.
            StringBuilder sb = new StringBuilder();
            sb.Append("DELETE FROM ");
            sb.Append("pending_uploads");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append(parent);

            return ExecuteCommand(sb.ToString()) == 1;
        }

        public PendingUploadEntity GetPendingUploadByParent(long parent)
        {
            // First pending upload with this parent, or null.
            PendingUploadEntity result = null;
            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT * FROM ");
            sb.Append("pending_uploads");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append(parent);

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows && reader.Read())
            {
                result = new SqlitePendingUpload(reader);
                reader.Close();
            }
            return result;
        }

        public long SumTotalOfPendingFilesOnDisk()
        {
            // Bytes of uploads in progress plus bytes of pending uploads and pending local
            // deletions. SUM yields NULL over no rows, and the IsDBNull checks then keep that part
            // at 0.
            long uploadsPendingSum = 0;
            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT SUM(");
            sb.Append("length");
            sb.Append(") FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("status");
            sb.Append(" = ");
            sb.Append((long)File.StatusCode.InProgress);
            sb.Append(" AND (");
            sb.Append("operation");
            sb.Append(" = ");
            sb.Append((long)File.OperationCode.Upload);
            sb.Append(")");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows && reader.Read() && !reader.IsDBNull(0))
            {
                try
                {
                    uploadsPendingSum = reader.GetInt64(0);
                }
                catch (Exception)
                {
                    uploadsPendingSum = 0;
                }
            }

            long downloadsPendingSum = 0;
            sb = new StringBuilder();
            sb.Append("SELECT SUM(");
            sb.Append("length");
            sb.Append(") FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("status");
            sb.Append(" = ");
            sb.Append((long)File.StatusCode.Pending);
            sb.Append(" AND (");
            sb.Append("operation");
            sb.Append(" = ");
            sb.Append((long)File.OperationCode.Upload);
            sb.Append(" OR ");
            sb.Append("operation");
            sb.Append(" = ");
            sb.Append((long)File.OperationCode.DeleteLocal);
            sb.Append(")");

            command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            reader = command.ExecuteReader();
            if (reader.HasRows && reader.Read() && !reader.IsDBNull(0))
            {
                try
                {
                    downloadsPendingSum = reader.GetInt64(0);
                }
                catch (Exception)
                {
                    downloadsPendingSum = 0;
                }
            }

            return downloadsPendingSum + uploadsPendingSum;

        }

        public string ResetPartialDownload()
        {
            // Takes the first in-progress Local-origin file, of any operation. If its file exists
            // on disk, the row goes back to Pending and the partial file is deleted, with errors
            // swallowed. Returns the combined path even when nothing was deleted, and null when no
            // in-progress file or parent is found.
            string result = null;

            FileEntity file = GetNextFile((long)File.StatusCode.InProgress,
                -1, (long)FolderOrigin.Local);

            if (file != null)
            {
                FolderEntity parent = GetFolderByRow((file.Parent as DBFolder).RowId);
                if (parent != null)
                {
                    result = Path.Combine(parent.LocalPath, file.Local);
                    if (!string.IsNullOrEmpty(result))
                    {
                        if (System.IO.File.Exists(result))
                        {
                            try
                            {
                                UpdateStatus(file, (long)File.StatusCode.Pending);
                                System.IO.File.Delete(result);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the pending upload row and marks the file synced in one transaction. Other
        /// outcomes return false; when the delete does not remove exactly one row, the transaction
        /// is rolled back.
        /// </summary>
        public bool ApplyPendingUpload(long parent)
        {
            try
            {
                // parent is used both as the file rowid and as the pending_uploads parent value.
                var file = GetFile(parent) as DBFile;
                if (file != null)
                {
                    if (_connection != null)
                    {
                        trans = _connection.BeginTransaction();

                        StringBuilder sb = new StringBuilder();

                        sb.Append("DELETE FROM ");
                        sb.Append("pending_uploads");
                        sb.Append(" WHERE ");
                        sb.Append("parent");
                        sb.Append(" = ");
                        sb.Append(parent);

                        // Exactly one pending row must be deleted before the file is marked
                        // Synced.
                        if (ExecuteCommand(sb.ToString()) == 1)
                        {
                            file.Status = (long)File.StatusCode.Synced;

                            // The file update and its folder status recompute run inside the same
                            // transaction, and the commit follows whatever Update returned.
                            bool retVal = Update(file,
                                new string[] { "status" });

                            trans.Commit();
                            trans.Dispose();
                            trans = null;

                            return retVal;
                        }

                        trans.Rollback();
                        trans.Dispose();
                        trans = null;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and rolls the transaction back.
                Logging.LogError("DBLayer", e);
                trans.Rollback();
                trans.Dispose();
                trans = null;
            }

            return false;
        }

        public IIoOperationEntity AddIO(long parent, long operation, long size, string token, string checksum)
        {
            // Returns the new entity when one row was inserted, otherwise null.
            IIoOperationEntity io = new DBIoOperation(parent, operation, size, token, checksum);

            return ExecuteCommand(io.SqlInsert) == 1 ? io : null;
        }

        public List<IIoOperationEntity> GetIOs(long parent, long operation)
        {
            // All chunk rows for this parent and operation, ordered by offset so they come back in
            // sequence.
            List<IIoOperationEntity> result = new List<IIoOperationEntity>();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT * FROM ");
            sb.Append("io_operations");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append(parent);
            sb.Append(" AND ");
            sb.Append("operation");
            sb.Append(" = ");
            sb.Append(operation);
            sb.Append(" ORDER BY  ");
            sb.Append("offset");
            sb.Append(" ASC");

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result.Add(new DBIoOperation(reader));
                }
            }

            reader.Close();

            return result;
        }

        /// <summary>
        /// True when at least one row was deleted.
        /// </summary>
        public bool RemoveIOs(long parent, long operation)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("DELETE FROM ");
            sb.Append("io_operations");
            sb.Append(" WHERE ");
            sb.Append("parent");
            sb.Append(" = ");
            sb.Append(parent);
            sb.Append(" AND ");
            sb.Append("operation");
            sb.Append(" = ");
            sb.Append(operation);

            return ExecuteCommand(sb.ToString()) > 0;
        }

        internal SQLiteDataReader createReader(StringBuilder query, params SQLiteParameter[] parameters)
        {
            // Builds, binds, prepares and runs the query. The caller owns the returned reader and
            // disposes it.
            var command = newSQLiteCommand(query.ToString());
            command.Parameters.AddRange(parameters);
            command.Prepare();

            return command.ExecuteReader();
        }

        public IPlaylist CreatePlaylist(string source, string sourceId, string name)
        {
            // New playlists start unselected. The row is reloaded by source and sourceId, so the
            // result carries its rowid.
            var playlist = new DBPlaylist(source, sourceId, name, false);
            if (ExecuteCommand(playlist.SqlInsert) == 1)
            {
                return GetPlaylist(source, sourceId);
            }

            return null;
        }

        public List<IPlaylist> GetPlaylists()
        {
            return GetPlaylists(null);
        }

        internal List<IPlaylist> GetPlaylists(string where)
        {
            // where is appended as raw SQL; null or empty lists every playlist.
            var result = new List<IPlaylist>();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(PlaylistFields);
            sb.Append(" FROM ");
            sb.Append("playlist");

            if (!string.IsNullOrEmpty(where))
            {
                sb.Append(" WHERE ");
                sb.Append(where);
            }

            var reader = createReader(sb);

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result.Add(new DBPlaylist(reader));
                }
            }

            reader.Dispose();

            return result;
        }

        public IPlaylist GetPlaylist(string source, string sourceId)
        {
            // First playlist with this source and sourceId, or null.
            DBPlaylist result = null;

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(PlaylistFields);
            sb.Append(" FROM ");
            sb.Append("playlist");
            sb.Append(" WHERE ");
            sb.Append("source");
            sb.Append(" = @source");
            sb.Append(" AND ");
            sb.Append("sourceId");
            sb.Append(" = @sourceId");

            SQLiteDataReader reader = createReader(sb,
                new SQLiteParameter("@source", source), new SQLiteParameter("@sourceId", sourceId));
            if (reader.HasRows && reader.Read())
            {
                result = new DBPlaylist(reader);
            }

            reader.Dispose();

            return result;
        }

        public bool DeletePlaylist(string source, string sourceId)
        {
            // True only when exactly one playlist was deleted.
            StringBuilder sb = new StringBuilder();
            sb.Append("DELETE FROM ");
            sb.Append("playlist");
            sb.Append(" WHERE ");
            sb.Append("source");
            sb.Append(" = @source");
            sb.Append(" AND ");
            sb.Append("sourceId");
            sb.Append(" = @sourceId");

            return ExecuteCommand(sb.ToString(),
                new SQLiteParameter("@source", source), new SQLiteParameter("@sourceId", sourceId)) == 1;
        }

        public ITrack GetTrack(long rowId)
        {
            // The track's parent is a file rowid, which is loaded as ParentFile.
            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(TrackFields);
            sb.Append(" FROM ");
            sb.Append("track");
            sb.Append(" WHERE ");
            sb.Append("rowid");
            sb.Append(" = ");
            sb.Append(rowId);

            SQLiteDataReader reader = createReader(sb);
            if (reader.HasRows && reader.Read())
            {
                var track = new DBTrack(reader);
                track.ParentFile = GetFile(track.Parent);
                return track;
            }

            return null;
        }

        public List<ITrack> GetTracks(long playlistId)
        {
            // Reads the track ids linked to the playlist, then loads each track by rowid.
            var result = new List<ITrack>();

            StringBuilder sb = new StringBuilder();
            sb.Append(" SELECT ");
            sb.Append("track");
            sb.Append(" FROM ");
            sb.Append("playlist_track");
            sb.Append(" WHERE ");
            sb.Append("playlist");
            sb.Append(" = ");
            sb.Append(playlistId);

            SQLiteDataReader reader = createReader(sb);
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result.Add(GetTrack(reader.GetInt64(0)));
                }
            }

            reader.Dispose();

            return result;
        }

        public ITrack GetTrack(string source, string sourceId)
        {
            // First track with this source and sourceId, with its file loaded.
            ITrack result = null;
            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(TrackFields);
            sb.Append(" FROM ");
            sb.Append("track");
            sb.Append(" WHERE ");
            sb.Append("source");
            sb.Append(" = @source");
            sb.Append(" AND ");
            sb.Append("sourceId");
            sb.Append(" = @sourceId");

            SQLiteDataReader reader = createReader(sb,
                new SQLiteParameter("@source", source), new SQLiteParameter("@sourceId", sourceId));
            if (reader.HasRows && reader.Read())
            {
                result = new DBTrack(reader);
                result.ParentFile = GetFile(result.Parent);
            }

            reader.Dispose();

            return result;
        }

        public ITrack AddTrack(string source, string sourceId, string name, string album, string artist,
            FileEntity file, bool selected)
        {
            // The track's parent is the rowid of the given file, and the track is reloaded after
            // the insert.
            var track = new DBTrack(source, sourceId, name, album, artist, null, selected);
            track.Parent = file.RowId;

            if (ExecuteCommand(track.SqlInsert) == 1)
            {
                return GetTrack(source, sourceId);
            }
            return null;
        }

        public long[] GetTrackOccurences(long trackId)
        {
            // Rowids of every playlist that contains the track.
            var result = new List<long>();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append("playlist");
            sb.Append(" FROM ");
            sb.Append("playlist_track");
            sb.Append(" WHERE ");
            sb.Append("track");
            sb.Append(" = ");
            sb.Append(trackId);

            SQLiteDataReader reader = createReader(sb);

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result.Add(reader.GetInt64(0));
                }
            }

            reader.Dispose();

            return result.ToArray();
        }

        public bool AddTrackToPlaylist(long playlistId, long trackId)
        {
            // A track already in the playlist gives true without a second link row.
            var occurences = GetTrackOccurences(trackId);

            if (occurences.Contains(playlistId))
            {
                return true;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("INSERT INTO ");
            sb.Append("playlist_track");
            sb.Append(" (");

            sb.Append("playlist");
            sb.Append(",");
            sb.Append("track");

            sb.Append(") VALUES (");

            sb.Append(playlistId);
            sb.Append(",");
            sb.Append(trackId);
            sb.Append(")");

            return ExecuteCommand(sb.ToString()) == 1;
        }

        public List<ITrack> GetTracks()
        {
            // Every track, each with its parent file.
            List<ITrack> result = new List<ITrack>();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(TrackFields);
            sb.Append(" FROM ");
            sb.Append("track");

            SQLiteDataReader reader = createReader(sb);
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    var track = new DBTrack(reader);
                    track.ParentFile = GetFile(track.Parent);
                    result.Add(track);
                }
            }

            reader.Dispose();
            return result;
        }

        public List<ITrack> GetTrackByStatus(long status)
        {
            // Tracks with the given status, each with its parent file.
            List<ITrack> result = new List<ITrack>();

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(TrackFields);
            sb.Append(" FROM ");
            sb.Append("track");
            sb.Append(" WHERE ");
            sb.Append("status");
            sb.Append(" = ");
            sb.Append(status);

            SQLiteDataReader reader = createReader(sb);
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    var track = new DBTrack(reader);
                    track.ParentFile = GetFile(track.Parent);
                    result.Add(track);
                }
            }
            reader.Dispose();

            return result;
        }

        public IPlaylist GetPlaylist(long id)
        {
            // Playlist by rowid, or null.
            IPlaylist result = null;
            var sb = new StringBuilder();

            sb.Append("SELECT ");
            sb.Append(PlaylistFields);
            sb.Append(" FROM ");
            sb.Append("playlist");
            sb.Append(" WHERE ");
            sb.Append("rowid");
            sb.Append(" = ");
            sb.Append(id);

            SQLiteDataReader reader = createReader(sb);

            if (reader.HasRows && reader.Read())
            {
                result = new DBPlaylist(reader);
            }
            reader.Dispose();

            return result;
        }

        public bool UpdatePlaylistStatus(IPlaylist playlist)
        {
            // Writes status and vaultid; true when exactly one row changed.
            return ExecuteCommand(
                (playlist as DBPlaylist).Update(new string[] { "status", "vaultid" })) == 1;
        }

        /// <summary>
        /// Gets the music files.
        /// </summary>
        /// <param name="uploaded">The uploaded.</param>
        /// <param name="total">The total.</param>
        public void GetMusicFiles(out long uploaded, out long total, out long uploadedBytes, out long totalBytes)
        {
            // Synced track uploads give the uploaded figures, and all track uploads give the
            // totals.
            long[] uploadedCounts = GetFilesCount((long)Origin.UploadTrack, (long)File.StatusCode.Synced);
            long[] totalCounts = GetFilesCount((long)Origin.UploadTrack);

            uploaded = uploadedCounts[0];
            uploadedBytes = uploadedCounts[1];

            total = totalCounts[0];
            totalBytes = totalCounts[1];
        }

        private long[] GetFilesCount(long origin, long status = -1)
        {
            // Returns count and total length. A SUM over no rows is NULL, which leaves the byte
            // total at 0; status -1 counts every status.
            long[] result = new long[2];
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT COUNT(*), SUM(");
            sb.Append("length");
            sb.Append(") FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("origin");
            sb.Append("=");
            sb.Append(origin);
            if (status != -1)
            {
                sb.Append(" AND ");
                sb.Append("status");
                sb.Append( " = ");
                sb.Append(status);
            }

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    result[0] = reader.GetInt64(0);
                    if (!reader.IsDBNull(1))
                    {
                        result[1] = reader.GetInt64(1);
                    }

                }
            }

            return result;
        }

        internal long DeleteByOrigin(string table, string originField ,long origin)
        {
            // Table and column names go into the SQL text. Returns the rows deleted, or -1.
            StringBuilder sb = new StringBuilder();
            sb.Append("DELETE FROM ");
            sb.Append(table);
            sb.Append(" WHERE ");
            sb.Append(originField);
            sb.Append(" = ");
            sb.Append(origin);

            return ExecuteCommand(sb.ToString());
        }

        public long DeleteFilesAndFoldersByOrigin(long origin)
        {
            // Sum of the file and folder rows deleted; a failed delete contributes -1.
            return DeleteByOrigin("file", "origin", origin) +
                DeleteByOrigin("folder", "origin", origin);
        }

        public long GetCountOfFilesByOrigin(long origin, long status = -1)
        {
            // Counts files with this origin; status -1 counts every status.
            long result = 0;
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT COUNT(*) FROM ");
            sb.Append("file");
            sb.Append(" WHERE ");
            sb.Append("origin");
            sb.Append(" = ");
            sb.Append(origin);

            if (status != -1)
            {
                sb.Append(" AND ");
                sb.Append("status");
                sb.Append(" = ");
                sb.Append(status);
            }

            SQLiteCommand command = newSQLiteCommand(sb.ToString());
            command.Prepare();

            SQLiteDataReader reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    result = reader.GetInt64(0);
                }
            }

            return result;

        }
    }
}

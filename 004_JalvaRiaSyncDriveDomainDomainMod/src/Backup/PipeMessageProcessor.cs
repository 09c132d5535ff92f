using System;
using System.IO;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Diagnostics;
using System.Web.Script.Serialization;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;


namespace JalvaRia.SyncDrive.Domain.DomainModel.Backup
{
    /// <summary>
    /// Handles one pipe message: looks up the handler for its command id and hands any reply to
    /// the replies observer (the pipe it came from).
    /// </summary>
    public class PipeMessageProcessor
    {

        public static String PAUSED = "PAUSED";
        public static String TRUE = "TRUE";
        public static String FALSE = "FALSE";

        internal IDBProvider Db;
        internal ILogging Logging;
        internal PipeMessage Message;
        internal IObserver<PipeMessage> Replies;
        internal char _syncDriveLetter;

        private IBackupAllowed _Allowed;
        private BackupManager _backupManager;

        private readonly Dictionary<UInt32, CommandHandlerDelegate> _commandDictionary = new Dictionary<UInt32, CommandHandlerDelegate>();
        private delegate void CommandHandlerDelegate();

        public PipeMessageProcessor(IBackupAllowed allowed,
            IDBProvider db,
            char syncDriveLetter,
            ILogging logging,
            PipeMessage message,
            IObserver<PipeMessage> replies,
            BackupManager backupManager)
        {
            _Allowed = allowed;
            Db = db;
            _syncDriveLetter = syncDriveLetter;
            Logging = logging;
            Message = message;
            Replies = replies;
            _backupManager = backupManager;

            SetupCommandHandlers();
        }

        /// <summary>
        /// Ids 1, 2, 3, 5, 6, 8 and 10 are requests and 0 reports an error; replies use 4 for backup
        /// status, 7 for alive, 9 for the drive letter, 11 for a file's status and 0 for an error.
        /// </summary>
        internal void SetupCommandHandlers()
        {
            _commandDictionary.Add(1, BackupFolder);
            _commandDictionary.Add(3, BackupStatusRequest);
            _commandDictionary.Add(0, ErrorDetected);
            _commandDictionary.Add(6, IsAliveRequest);
            _commandDictionary.Add(5, LogMessage);
            _commandDictionary.Add(2, UnbackupFolder);
            _commandDictionary.Add(8, VDriveLetterRequest);                      
            _commandDictionary.Add(10, FileStatusRequest);
        }

        /// <summary>
        /// Queued as a todo, so that the folder is watched as well as recorded.
        /// </summary>
        private void BackupFolder()
        {
            _backupManager.AddTodo(Message.Payload, TodoOperation.ADD_DELETED_FLAG_ON_WATCHER);
        }

        internal void BackupStatusRequest()
        {
            // When backup is not allowed, status requests get PAUSED and the database is not
            // queried.
            if (!_Allowed.Allowed)
            {
                // set to paused
                SendPipeResponse(4, PipeMessageProcessor.PAUSED);
                return;
            }
            BackupDBHelper helper = new BackupDBHelper(Db, Logging);
            bool isBackedUp = helper.IsFolderBackedUp(Message.Payload);

            
            SendPipeResponse(4, isBackedUp ? PipeMessageProcessor.TRUE : PipeMessageProcessor.FALSE);
        }

        internal void ErrorDetected()
        {
            Logging.LogError("PipeMessageProcessor.ErrorDetected: " + Message.CommandId + " " + Message.Payload);
        }

        internal void IsAliveRequest()
        {
            SendPipeResponse(7, "NONE");
        }

        internal void LogMessage()
        {
            Logging.LogDebug0("PipeMessageProcessor.LogMessage : " + Message.Payload);
        }

        internal void UnbackupFolder()
        {
            _backupManager.AddTodo(Message.Payload, TodoOperation.REMOVE_DELETED_FLAG_ON_WATCHER);
        }

        /// <summary>
        /// The status the database holds for a file (or folder) of the drive; none without a row.
        /// </summary>
        internal void FileStatusRequest()
        {
            string path = DataModelUtilities.NormalizeLocalPath(Message.Payload);
            FileEntity file = Db.GetFileLocal(path, DBConstants.ORIGIN_SYNC);
            FolderEntity folder = file == null ? Db.GetFolderByLocalPath(path, DBConstants.ORIGIN_SYNC) : null;
            long status = file != null ? file.Status : folder != null ? folder.Status : DBConstants.SQLDB_STATUS_NONE;
            SendPipeResponse(11, status.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void VDriveLetterRequest()
        {
            SendPipeResponse(9, _syncDriveLetter.ToString());
        }

        internal void SendPipeResponse(UInt32 id, String payload)
        {
            Replies.OnNext(new PipeMessage(id, payload));
        }
        public void Process()
        {
            CommandHandlerDelegate handler = null;
            // Unknown command ids are logged and get an error reply (id 0).
            if (_commandDictionary.TryGetValue(Message.CommandId, out handler))
            {
                Logging.LogDebug0("Executing :" + handler);
                handler();
            }
            else
            {
                string error = "No command handler available for message Id :" + Message.CommandId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Logging.LogError(error);
                SendPipeResponse(0, error);
            }
        }

    }
}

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

        /// <summary>
        /// Keyed by CommandId. The handlers take no arguments and read Message and the other fields
        /// instead.
        /// </summary>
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
        /// Dictionary.Add throws on an existing key, so this must run only once per instance, as
        /// the constructor does. Ids 4, 7 and 9 are used here only for replies and have no handler.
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
            // When backups are not allowed, the reply is PAUSED whatever folder the payload names,
            // and the database is not consulted.
            if (!_Allowed.Allowed)
            {
                // set to paused
                SendPipeResponse(4, PipeMessageProcessor.PAUSED);
                return;
            }
            BackupDBHelper helper = new BackupDBHelper(Db, Logging);
            // The payload is taken as the folder path to look up, and the reply is TRUE or FALSE.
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
            // On a miss TryGetValue leaves handler null, so the handler is invoked only on a hit.
            if (_commandDictionary.TryGetValue(Message.CommandId, out handler))
            {
                Logging.LogDebug0("Executing :" + handler);
                handler();
            }
            else
            {
                // The invariant culture keeps the id's digits the same whatever the machine's
                // locale.
                Logging.LogError("No command handler available for message Id :" + Message.CommandId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

    }
}

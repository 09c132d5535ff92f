using System;
using System.IO.Pipes;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel.Backup
{
    /// <summary>
    /// Receives backup requests over a named pipe and handles each one on a thread pool thread.
    /// </summary>
    public class BackupEngine : IDisposable
    {
        internal IDBProvider Db;

        internal ILogging Logging;

        internal BackupPipeEngine Engine;

        internal Char _syncDriveLetter;

        private IBackupAllowed _Allowed;

        private BackupManager _backupManager;

        public BackupEngine(IBackupAllowed allowed, 
            IDBProvider db, 
            Char syncDriveLetter, 
            ILogging logging, 
            string pipeName,
            BackupManager backupManager)
        {
            _Allowed = allowed;
            _backupManager = backupManager;
            Db = db;
            _syncDriveLetter = syncDriveLetter;
            Logging = logging;

            Engine = new BackupPipeEngine(pipeName, logging);

            Logging.LogDebug0("BackupEngine.BackupEngine()");
            Engine.OnPipeMessage += engine_OnPipeMessage;
        }

        #region Events

        private void engine_OnPipeMessage(PipeMessage msg, NamedPipeServerStream server)
        {
            // Queued so that slow work such as adding or removing many files does not block the
            // pipe's reading thread.
            ThreadPool.QueueUserWorkItem(ProcessMessage, new Object[] { msg, server });
        }

        internal void ProcessMessage(Object stateInfo)
        {
            // we're in a threadpool thread, spawned off because
            // some processing e.g. files being added/removed
            // might take a while, and we don't want to hold up other traffic comming onto the pipe
            var message = (PipeMessage)((Object[])stateInfo)[0];

            // A new processor is made per message, so there is no per-message state shared between
            // threads here; the database provider and logging are shared. A message that fails
            // (an empty path) is logged, as on the pipe's reading thread.
            try
            {
                new PipeMessageProcessor(_Allowed, Db, this._syncDriveLetter, Logging, message, Engine, _backupManager).Process();
            }
            catch (Exception exception)
            {
                Logging.LogError(@"BackupEngine.ProcessMessage", exception);
            }
        }

        #endregion

        #region Initialisation

        public void Initialise()
        {
            // Messages are handled only after Listen is called; until then the pipe accepts
            // nothing.
            Engine.Listen();
        }

        #endregion


        #region IDisposable Members

        public void Dispose()
        {
            Engine.Dispose();
            Logging.LogDebug0("BackupEngine.Dispose()");
        }

        #endregion

        public interface IFolderStatus
        {
            bool IsBackedUp(string path);
        }
    }
}

using System;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel.Backup;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Answers the Explorer shell extension's requests that arrive on the Explorer pipe: each one
    /// goes through the backup pipe's command dispatch (PipeMessageProcessor) on the database
    /// queue, and its reply goes out through the manager's OutgoingMessages.
    /// </summary>
    public class ExplorerCommsProcessor : IObserver<PipeMessage>
    {
        private readonly ExplorerCommsManager _manager;
        private readonly BackupManager _backupManager;
        private readonly IDBQueueProvider _queue;
        private readonly ILogging _logging;

        public ExplorerCommsProcessor(ExplorerCommsManager manager, BackupManager backupManager, IDBQueueProvider queue, ILogging logging)
        {
            _manager = manager;
            _backupManager = backupManager;
            _queue = queue;
            _logging = logging;
        }

        public void OnNext(PipeMessage message)
        {
            _queue.AddToBufferAndEmpty(message, Process);
        }

        private void Process(object message)
        {
            new PipeMessageProcessor(DomainDirector.NetworkAccessManager, DomainDirector.ProviderManager.DB, DomainDirector.MappedDriveManager.DriveLetter,
                _logging, (PipeMessage)message, _manager.OutgoingMessages, _backupManager).Process();
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}

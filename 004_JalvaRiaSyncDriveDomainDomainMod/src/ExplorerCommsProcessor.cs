using System;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Answers the Explorer shell extension's requests that arrive on the Explorer pipe.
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
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}

using System;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Logs the messages that arrive on the Explorer pipe.
    /// </summary>
    public class PipeLogger : IObserver<PipeMessage>
    {
        private readonly ExplorerCommsManager _manager;
        private readonly ILogging _logging;

        public PipeLogger(ExplorerCommsManager manager, ILogging logging)
        {
            _manager = manager;
            _logging = logging;
        }

        public void OnNext(PipeMessage message)
        {
            _logging.LogDebug0(_manager.Title, "Pipe message " + message.CommandId + ": " + message.Payload);
        }

        public void OnError(Exception error)
        {
            _logging.LogError(_manager.Title, "Pipe session failed", error);
        }

        public void OnCompleted()
        {
            _logging.LogDebug0(_manager.Title, "Pipe server stopped");
        }
    }
}

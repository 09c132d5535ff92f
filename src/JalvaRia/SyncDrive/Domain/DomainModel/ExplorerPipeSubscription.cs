using System;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// One observer of the Explorer pipe's incoming messages; disposing it unsubscribes.
    /// </summary>
    public class ExplorerPipeSubscription<T> : IDisposable
    {
        private readonly ExplorerCommsManager.NestedIncomingMessageObservable _parent;

        public ExplorerPipeSubscription(ExplorerCommsManager.NestedIncomingMessageObservable parent, IObserver<T> observer)
        {
            _parent = parent;
            Observer = observer;
        }

        public IObserver<T> Observer { get; private set; }

        public void Dispose()
        {
            _parent.Unsubscribe(this as ExplorerPipeSubscription<PipeMessage>);
        }
    }
}

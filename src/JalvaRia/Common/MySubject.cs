using System;
using System.Collections.Generic;

namespace JalvaRia.Common
{
    /// <summary>
    /// The application's event stream. Events raised before the stream is locked (Initialized)
    /// are held and handed to the observers when it is; once Deactivated, events are dropped.
    /// </summary>
    public class MySubject : IObservable<IFeatureEvent>, IObserver<IFeatureEvent>
    {
        private readonly List<IObserver<IFeatureEvent>> _observers = new List<IObserver<IFeatureEvent>>();
        private readonly List<IFeatureEvent> _held = new List<IFeatureEvent>();
        private bool _initialized;

        public bool Deactivated { get; set; }

        public bool Initialized
        {
            get { return _initialized; }
            set
            {
                List<IFeatureEvent> held;
                lock (_observers)
                {
                    _initialized = value;
                    held = new List<IFeatureEvent>(_held);
                    _held.Clear();
                }
                if (value)
                    held.ForEach(Publish);
            }
        }

        public IDisposable Subscribe(IObserver<IFeatureEvent> observer)
        {
            lock (_observers)
            {
                _observers.Add(observer);
            }
            return new Unsubscriber(this, observer);
        }

        public void OnNext(IFeatureEvent value)
        {
            lock (_observers)
            {
                if (Deactivated)
                    return;
                if (!_initialized)
                {
                    _held.Add(value);
                    return;
                }
            }
            Publish(value);
        }

        public void OnError(Exception error)
        {
            Observers().ForEach(o => o.OnError(error));
        }

        public void OnCompleted()
        {
            Observers().ForEach(o => o.OnCompleted());
        }

        private void Publish(IFeatureEvent value)
        {
            Observers().ForEach(o => o.OnNext(value));
        }

        private List<IObserver<IFeatureEvent>> Observers()
        {
            lock (_observers)
            {
                return new List<IObserver<IFeatureEvent>>(_observers);
            }
        }

        private class Unsubscriber : IDisposable
        {
            private readonly MySubject _subject;
            private readonly IObserver<IFeatureEvent> _observer;

            public Unsubscriber(MySubject subject, IObserver<IFeatureEvent> observer)
            {
                _subject = subject;
                _observer = observer;
            }

            public void Dispose()
            {
                lock (_subject._observers)
                {
                    _subject._observers.Remove(_observer);
                }
            }
        }
    }
}

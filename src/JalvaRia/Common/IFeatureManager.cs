using System;

namespace JalvaRia.Common
{
    /// <summary>
    /// A manager owned by a layer director: initialised with the application's event stream and
    /// disposed with its layer.
    /// </summary>
    public interface IFeatureManager : IDisposable
    {
        string Title { get; }
        void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer);
    }
}

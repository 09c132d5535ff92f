using System;

namespace JalvaRia.Common
{
    /// <summary>
    /// One layer of the application (domain, infrastructure, application) and its managers.
    /// </summary>
    public interface ILayerDirector : IDisposable
    {
        void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer);
    }
}

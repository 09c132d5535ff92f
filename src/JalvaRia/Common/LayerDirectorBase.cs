using System;
using System.Collections.Generic;

namespace JalvaRia.Common
{
    /// <summary>
    /// Initialises and disposes a layer's feature managers in the order they were added.
    /// </summary>
    public abstract class LayerDirectorBase : ILayerDirector
    {
        private List<IFeatureManager> _featureManagers = new List<IFeatureManager>();

        public abstract string Title { get; }

        public List<IFeatureManager> FeatureManagers
        {
            get { return _featureManagers; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            _featureManagers.ForEach(m => m.Initialize(observable, observer));
        }

        public void Dispose()
        {
            _featureManagers.ForEach(m => m.Dispose());
        }
    }
}

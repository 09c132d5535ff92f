namespace JalvaRia.Common
{
    /// <summary>
    /// Base of the feature events: the manager that raised it, a summary and a detail text.
    /// </summary>
    public abstract class FeatureEventBase : IFeatureEvent
    {
        protected FeatureEventBase(IFeatureManager manager)
        {
            Manager = manager;
        }

        public IFeatureManager Manager { get; private set; }
        public string Summary { get; protected set; }
        public string Detail { get; set; }

        public override string ToString()
        {
            return (Manager != null ? Manager.Title + ": " : "") + Summary + " " + Detail;
        }
    }
}

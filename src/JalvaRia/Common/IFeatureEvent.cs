namespace JalvaRia.Common
{
    /// <summary>
    /// An event on the application's event stream; observers test for the concrete type.
    /// </summary>
    public interface IFeatureEvent
    {
    }
}

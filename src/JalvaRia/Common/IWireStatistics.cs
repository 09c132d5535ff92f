namespace JalvaRia.Common
{
    /// <summary>
    /// Counts the calls made to the servers.
    /// </summary>
    public interface IWireStatistics
    {
        void LogEvent(string operation);
    }
}

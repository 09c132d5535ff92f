using System.Collections.Generic;

namespace JalvaRia.Common
{
    /// <summary>
    /// Process-wide count of the calls made to the servers, by operation; logged at shutdown.
    /// </summary>
    public class WireStatistics : IWireStatistics
    {
        private static readonly WireStatistics _instance = new WireStatistics();
        private readonly Dictionary<string, long> _counts = new Dictionary<string, long>();

        public static WireStatistics Instance
        {
            get { return _instance; }
        }

        public void LogEvent(string operation)
        {
            lock (_counts)
            {
                long count;
                _counts.TryGetValue(operation, out count);
                _counts[operation] = count + 1;
            }
        }

        public void LogStatistics(ILogging logging)
        {
            if (logging == null)
                return;
            lock (_counts)
            {
                foreach (KeyValuePair<string, long> count in _counts)
                    logging.LogInformation("WireStatistics", count.Key + ": " + count.Value);
            }
        }
    }
}

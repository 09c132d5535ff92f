using System.Threading;

namespace JalvaRia.Common
{
    /// <summary>
    /// Counts operations and the bytes they moved.
    /// </summary>
    public class IoStats
    {
        private long _operations;
        private long _bytes;

        public void BeginOperation()
        {
            Interlocked.Increment(ref _operations);
        }

        public void CommitOperation(long bytes)
        {
            Interlocked.Add(ref _bytes, bytes);
        }
    }

    /// <summary>
    /// Process-wide I/O counters.
    /// </summary>
    public static class AggregatedIoStats
    {
        private static readonly IoStats _uploads = new IoStats();

        public static IoStats Uploads
        {
            get { return _uploads; }
        }
    }
}

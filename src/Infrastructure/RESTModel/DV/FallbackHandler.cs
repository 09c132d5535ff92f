using System;
using System.Threading;

namespace Infrastructure.RESTModel.DV
{
    /// <summary>
    /// Waits on a list of fallback periods (the config's "fallbacksettings", in milliseconds,
    /// e.g. "3000,5000,10000") between attempts; the last period repeats.
    /// </summary>
    public abstract class FallbackHandler : IDisposable
    {
        /// <summary>
        /// Called when a period ends; returning true waits another period.
        /// </summary>
        public delegate bool OnTimerElapsed();

        protected static int[] _fallbackPeriods = new int[0];
        private readonly string _paramsFallback;

        protected FallbackHandler(string paramsFallback)
        {
            _paramsFallback = paramsFallback;
        }

        public void Initialise()
        {
            string[] values = (_paramsFallback ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            _fallbackPeriods = Array.ConvertAll(values, v => int.Parse(v.Trim()));
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// One retry sequence: Event is set when the current period has passed (it starts set, so
        /// the first attempt does not wait); Next waits the period of the current Attempt.
        /// </summary>
        public class RetryObjects
        {
            private readonly int[] _periods;
            private Timer _timer;

            public ManualResetEvent Event = new ManualResetEvent(true);
            public int Attempt;
            public OnTimerElapsed OnTimerElapsedHandler;

            public RetryObjects(ref int[] periods)
            {
                _periods = periods;
            }

            public void Next()
            {
                KillTimer();
                int period = _periods.Length == 0 ? 0 : _periods[Math.Min(Math.Max(Attempt - 1, 0), _periods.Length - 1)];
                _timer = new Timer(Elapsed, null, period, Timeout.Infinite);
            }

            public void KillTimer()
            {
                Timer timer = Interlocked.Exchange(ref _timer, null);
                if (timer != null)
                    timer.Dispose();
            }

            private void Elapsed(object state)
            {
                Event.Set();
                if (OnTimerElapsedHandler != null && OnTimerElapsedHandler())
                    Next();
            }
        }
    }
}

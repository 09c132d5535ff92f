using System;

namespace JalvaRia.Common
{
    /// <summary>
    /// A component that could not be initialised (e.g. "MINIFILTER").
    /// </summary>
    public class InitializationException : Exception
    {
        public InitializationException(string reason)
            : base(reason)
        {
        }
    }
}

using System;

namespace JalvaRia.Common
{
    /// <summary>
    /// A start-up failure; Id selects the message shown to the user.
    /// </summary>
    public class ExecException : Exception
    {
        public ExecException(int id)
            : base("Start-up failed (" + id + ")")
        {
            Id = id;
        }

        public ExecException(InconsistentStateReason reason)
            : base("Start-up failed: " + reason)
        {
            Id = (int)reason;
        }

        public int Id { get; private set; }
    }
}

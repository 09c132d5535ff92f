/*
 * Exception type whose constructors pass a message, and optionally a causing exception, to the
 * base Exception.
 */
using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    public class SncConfigException : Exception
    {
        public SncConfigException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the caught exception as InnerException, so its stack trace stays available.
        /// </summary>
        public SncConfigException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

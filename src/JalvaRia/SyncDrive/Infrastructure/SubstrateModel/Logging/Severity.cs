namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging
{
    /// <summary>
    /// Order matters: values rise from the debug levels to fatal, so verbosity checks can compare
    /// numerically. EXTERN comes last but bypasses the verbosity check.
    /// </summary>
    public enum Severity
    {
        /// <summary>
        /// debug severity
        /// </summary>
        LOG_SEVERITY_DEBUG,
        /// <summary>
        /// debug level 1 severity
        /// </summary>
        LOG_SEVERITY_DEBUG1,
        /// <summary>
        /// debug level 2 severity
        /// </summary>
        LOG_SEVERITY_DEBUG2,
        /// <summary>
        /// info severity
        /// </summary>
        LOG_SEVERITY_INFO,
        /// <summary>
        /// warning severity
        /// </summary>
        LOG_SEVERITY_WARNING,
        /// <summary>
        /// error severity
        /// </summary>
        LOG_SEVERITY_ERROR,
        /// <summary>
        /// fatal error severity
        /// </summary>
        LOG_SEVERITY_FATAL,
        /// <summary>
        /// an external application has generated the message
        /// note this message will bypass the verbosity check if it comes into the log
        /// </summary>
        LOG_SEVERITY_EXTERN,
    }

}

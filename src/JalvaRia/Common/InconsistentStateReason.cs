namespace JalvaRia.Common
{
    /// <summary>
    /// Why the start failed; the values are the message ids Program shows for an ExecException.
    /// </summary>
    public enum InconsistentStateReason
    {
        VaultServerMalfunction = 4,
        VaultServerUnreachable = 5,
        RepositoryAttachmentFailure = 6,
        BadPersistenceAccess = 7,
        DriveMappingFailure = 8,
        InstallationIncomplete = 9,
        NoNetworkDuringConfiguration = 10,
        NoMainDbCachedUsage = 11,
        VaultServerOverQuota = 14
    }
}

namespace JalvaRia.SyncDrive.Domain.DomainModel.Backup
{
    /// <summary>
    /// Component names used in the log.
    /// </summary>
    public static class CommonLogging
    {
        public static class CommonSource
        {
            public static string Backup = "Backup";
        }
    }
}

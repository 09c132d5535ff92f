namespace JalvaRia.SyncDrive.Domain.DomainModel.Backup
{
    /// <summary>
    /// Whether backups may be sent now.
    /// </summary>
    public interface IBackupAllowed
    {
        bool Allowed { get; }
    }
}

using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// The local storage quota the vault engines check before each upload.
    /// </summary>
    public interface IUsageCallback
    {
        Usage Usage { get; set; }
        bool IsVaultStorageLimitReached { get; set; }
        bool IsUsageLevelExceeded(long length);
        void LocalUsageChanged();
    }
}

using System;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// The per-user settings the domain reads and writes (RegistryProvider holds them in the
    /// registry).
    /// </summary>
    public interface IRegistryProvider
    {
        string Language { get; }
        bool RequireReboot { get; set; }
        int MaxFilesPerSync { get; }
        string AssignedVDrive { get; set; }
        DateTime LastVaultModified { get; set; }
        int VaultPollInterval { get; }
    }
}

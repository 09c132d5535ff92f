namespace JalvaRia.Common
{
    /// <summary>
    /// Marks a database row that mirrors an item of the vault.
    /// </summary>
    public interface VaultEntity
    {
    }
}

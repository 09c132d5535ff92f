namespace JalvaRia.Common
{
    /// <summary>
    /// The error list a vault reply can carry.
    /// </summary>
    public class VaultErrors
    {
        public VaultError[] errors;
    }

    public class VaultError
    {
        public long code;
    }
}

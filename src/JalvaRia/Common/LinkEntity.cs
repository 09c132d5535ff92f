namespace JalvaRia.Common
{
    /// <summary>
    /// A link row (a vault link of a file or folder).
    /// </summary>
    public interface LinkEntity
    {
    }
}

namespace JalvaRia.Common
{
    /// <summary>
    /// One uploaded chunk of a file: its size, content token and checksum.
    /// </summary>
    public interface IIoOperationEntity
    {
        long Size { get; }
        string Token { get; }
        string Checksum { get; }
        string SqlInsert { get; }
    }
}

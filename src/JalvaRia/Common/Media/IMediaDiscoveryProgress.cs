namespace JalvaRia.Common.Media
{
    /// <summary>
    /// Lets the user stop a discovery.
    /// </summary>
    public interface IMediaDiscoveryProgress
    {
        bool Cancel { get; }
    }
}

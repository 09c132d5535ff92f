namespace JalvaRia.Common.Media
{
    /// <summary>
    /// A music library that can list its playlists and tracks.
    /// </summary>
    public interface IMediaDiscovery
    {
        string Description { get; }
        void Discover(ref IMediaDiscoveryProgress progress, MediaDiscoveryContent content);
    }
}

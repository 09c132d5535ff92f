namespace JalvaRia.Common.Media
{
    /// <summary>
    /// Limits and follows an upload to the media cloud: at most TrackLimit tracks (-1 for no
    /// limit), stopped by Cancel, told of each playlist created.
    /// </summary>
    public interface IMediaCloudProgress
    {
        int TrackLimit { get; }
        bool Cancel { get; }
        void PlaylistCreated(IPlaylist playlist);
    }
}

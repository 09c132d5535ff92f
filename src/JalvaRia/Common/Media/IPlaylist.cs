using System.Collections.Generic;

namespace JalvaRia.Common.Media
{
    /// <summary>
    /// A playlist: where it comes from, its tracks, and its id in the media cloud (uid).
    /// </summary>
    public interface IPlaylist
    {
        long Id { get; }
        string Name { get; }
        string Source { get; }
        string SourceId { get; }
        string uid { get; set; }
        long Status { get; set; }
        List<ITrack> Tracks { get; set; }
    }
}

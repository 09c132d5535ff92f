using System.Collections.Generic;

namespace JalvaRia.Common.Media
{
    /// <summary>
    /// What the discoverers found.
    /// </summary>
    public class MediaDiscoveryContent
    {
        private List<IPlaylist> _playlists = new List<IPlaylist>();

        public List<IPlaylist> Playlists
        {
            get { return _playlists; }
        }
    }
}

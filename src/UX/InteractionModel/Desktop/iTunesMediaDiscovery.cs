using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using JalvaRia.Common.Media;
using JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite;

namespace UX.InteractionModel.Desktop
{
    /// <summary>
    /// The iTunes library as the wizard loaded it: one playlist, the library, holding the file
    /// tracks the user checked. A track's source id is its file.
    /// </summary>
    public class iTunesMediaDiscovery : IMediaDiscovery
    {
        public const string Source = "iTunes";
        public const string Library = "Library";

        private readonly Dictionary<string, iTunesWizard.Artist> _artists;

        public iTunesMediaDiscovery(Dictionary<string, iTunesWizard.Artist> artists)
        {
            _artists = artists;
        }

        public string Description
        {
            get { return "iTunes library"; }
        }

        public void Discover(ref IMediaDiscoveryProgress progress, MediaDiscoveryContent content)
        {
            DBPlaylist library = new DBPlaylist(Source, Library, Library, true);
            foreach (iTunesWizard.Artist artist in _artists.Values)
            {
                foreach (iTunesWizard.Album album in artist.Albums)
                {
                    foreach (iTunesWizard.Track track in album.Tracks)
                    {
                        if (track.SelectionState == CheckState.Checked && track.File.Length > 0)
                            library.Tracks.Add(new DBTrack(Source, track.File, track.Name, album.Name, artist.Name, new FileInfo(track.File), true));
                    }
                }
            }
            content.Playlists.Add(library);
        }
    }
}

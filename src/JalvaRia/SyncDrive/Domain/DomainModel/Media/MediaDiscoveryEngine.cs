/*
 * Collects playlists and tracks from a set of media discovery endpoints into one shared
 * MediaDiscoveryContent, then writes that content to the music database. Discover hands each
 * endpoint the same content object in array order and checks the cancel flag before each one.
 * WriteContent, called afterwards, replaces the discovered playlists and tracks in the content
 * with the records returned by MusicDBHelper.
 */
namespace JalvaRia.SyncDrive.Domain.DomainModel.Media
{
    using System.Collections.Generic;

    using JalvaRia.Common;
    using JalvaRia.Common.Media;

    using global::Domain.DataModel.Media;

    public class MediaDiscoveryEngine
    {
        #region Public Methods and Operators

        public MediaDiscoveryContent Content
        {
            get { return _Content; }
        }
        #endregion


        #region Fields

        private IMediaDiscovery[] _media;
        private MusicDBHelper _dbHelper;
        private ILogging _logging;
        private MediaDiscoveryContent _Content = new MediaDiscoveryContent();

        #endregion

        #region Constructors and Finalizers
        public MediaDiscoveryEngine(MusicDBHelper dbHelper, ILogging logging, IMediaDiscovery[] media)
        {
            _dbHelper = dbHelper;
            _logging = logging;
            _media = media;

            LogStartup();
        }
        #endregion

        #region Methods
        internal void LogStartup()
        {
            Log("MediaDiscoveryEngine.MediaDiscoveryEngine");
            Log("Discovered endpoints: " + _media.Length);
            foreach (IMediaDiscovery mediaDiscovery in _media)
                Log(mediaDiscovery.Description);
        }

        public void Discover(ref IMediaDiscoveryProgress progress)
        {
            foreach(IMediaDiscovery mediaDiscovery in _media)
            {
                // Cancel is only seen between endpoints, so an endpoint already running is not
                // stopped here. An endpoint may also replace progress, since it is passed by ref.
                if (progress.Cancel)
                {
                    Log("MediaDiscovery cancelled");
                    break;
                }
                Log("Attempting to discover media for" + mediaDiscovery.Description);
                mediaDiscovery.Discover(ref progress, _Content);
            }
        }

        internal void Log(string text)
        {
            _logging.LogDebug0("Music_M", text);
        }

        #endregion

        public void WriteContent()
        {
            for (int index = 0, length = _Content.Playlists.Count; index < length; ++index)
            {
                // The track list is taken from the discovered entry before that entry is
                // overwritten below with the stored playlist.
                List<ITrack> tracks = _Content.Playlists[index].Tracks;
                IPlaylist playlist = _dbHelper.CreatePlaylist(_Content.Playlists[index].Source, _Content.Playlists[index].SourceId, _Content.Playlists[index].Name);
                _Content.Playlists[index] = playlist;

                for (int indexTracks = 0, lengthTracks = tracks.Count; indexTracks < lengthTracks; ++indexTracks)
                {
                    // Each track slot is replaced by the stored track, so AddToPlaylist links the
                    // database record.
                    tracks[indexTracks] = _dbHelper.AddTrack(tracks[indexTracks]);
                    _dbHelper.AddToPlaylist(playlist, tracks[indexTracks]);
                }
            }
        }
    }
}

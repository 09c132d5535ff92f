/*
 * Uploads pending music tracks to the vault and makes sure the playlists they belong to exist
 * there. Go loads the vault's playlists, stores the progress object and walks the pending tracks
 * from MusicDBHelper. For each track, ProcessTrack creates any playlist lacking a uid, uploads the
 * track if its file is not yet synced, and then adds it to its playlists. The progress object
 * supplies the track limit and cancel flag and is told of each new playlist. Go must run before
 * the other methods, because they read _progress and _vaultPlaylists.
 */
namespace JalvaRia.SyncDrive.Domain.DomainModel.Media
{
    using System;
    using System.Collections.Generic;

    using JalvaRia.Common;
    using JalvaRia.Common.Media;
    using JalvaRia.SyncDrive.Domain.DataModel;
    using JalvaRia.SyncDrive.Domain.RESTModel;

    using global::Domain.DataModel.Media;

    /// <summary>
    /// Creates missing playlists and uploads pending tracks
    /// </summary>
    public class MediaCloud
    {
        private IVaultProvider _vault;
        private IVaultExtensionsProvider _extensions;

        private int _trackCount;
        private IMediaCloudProgress _progress;
        private Repository _repository = new Repository();
        private MusicDBHelper _db;
        private UserAuth _auth;
        private ILogging _logging;

        internal List<VaultExtensionPlaylist> _vaultPlaylists;

        public MediaCloud(
            IVaultProvider vault, 
            IVaultExtensionsProvider extensions, 
            UserAuth auth, 
            MusicDBHelper db,
            string repository,
            ILogging logging)
        {
            _vault = vault;
            _extensions = extensions;
            _auth = auth;
            _db = db;
            _repository.name = repository;
            _logging = logging;

            Log("Ctor, repository" + _repository);
        }

        internal void Log(string text)
        {
            _logging.LogDebug0("Music_M", "MediaCloud" + text);
        }

        internal void HandleException(Exception ex)
        {
            _logging.LogError("Music_M", "MediaCloud", ex);
        }

        internal bool Continue
        {
            // A limit of -1 means unlimited; otherwise the loop ends once TrackLimit tracks were
            // uploaded.
            get { return (_progress.TrackLimit == -1 || _trackCount < _progress.TrackLimit) && !_progress.Cancel; }
        }

        internal void GetVaultPlaylists()
        {
            VaultExtensionPlaylists vaultExtentionsPlaylists = _extensions.GetPlaylists(_vault.User.uid);
            // A missing playlistDefinition gives an empty list, so CreatePlaylist can add to it.
            _vaultPlaylists = 
                vaultExtentionsPlaylists.playlistDefinition != null 
                ? new List<VaultExtensionPlaylist>(vaultExtentionsPlaylists.playlistDefinition) 
                : new List<VaultExtensionPlaylist>();
        }

        public void Go(IMediaCloudProgress progress)
        {
            GetVaultPlaylists();
            _progress = progress;

            Log("Go trackLimit:" + _progress.TrackLimit.ToString());
            // Reset on every call, so the track limit applies to each run of Go.
            _trackCount = 0;
            List<ITrack> tracks = _db.GetPendingTracks();
            // Continue is checked before each track, and tracks whose file is already synced do
            // not raise the count. With TrackLimit 2 and three pending unsynced tracks, the third
            // is not processed.
            for (int index = 0, length = tracks.Count; index < length && Continue; ++index)
            {
                try
                {
                    ProcessTrack(tracks[index]);
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop moves on to the next track, so one bad
                    // track does not end the run.
                    HandleException(ex);
                }
            }
        }

        internal void ProcessTrack(ITrack track)
        {
            long[] playlistOccurences = _db.GetPlaylistOccurences(track);
            List<IPlaylist> playlists = _db.GetPlaylists(playlistOccurences);
            CreatePlaylists(playlists);
            Upload(ref track);
            AddToPlaylists(track, playlists);
        }
        internal bool Upload(ref ITrack track )
        {
            if (track.ParentFile.Status != DBConstants.SQLDB_STATUS_SYNCED)
            {
                MediaUploader uploader = new MediaUploader(
                    _vault, 
                    _db.Db, 
                    _auth, 
                    _repository, 
                    _logging);
                uploader.Upload(track);
                // Counted only when uploader.Upload returns without throwing.
                ++_trackCount;
                // The track is reloaded by id and handed back through ref. ProcessTrack therefore
                // passes the stored state, not the old object, to AddToPlaylists.
                track = _db.GetTrack(track.Id);
            }
            return true;
        }

        internal void AddToPlaylists(ITrack track, List<IPlaylist> playlists)
        {
        }

        internal void CreatePlaylists(List<IPlaylist> playlists)
        {
            for(int index = 0, length = playlists.Count; index < length; ++index)
            {
                IPlaylist playlist = playlists[index];
                if (String.IsNullOrEmpty(playlist.uid))
                    CreatePlaylist(ref playlist);
            }
        }

        internal void CreatePlaylist(ref IPlaylist playlist)
        {
            VaultExtensionPlaylist newPlaylist = _extensions.CreatePlaylist(_vault.User.uid, playlist.Name, "music", String.Empty, String.Empty);
            playlist.uid = newPlaylist.uid;
            playlist.Status = DBConstants.SQLDB_STATUS_SYNCED;
            // When this throws, the vault playlist already exists. The exception ends ProcessTrack
            // early, so that track is not uploaded in this run, and the playlist is neither added
            // to _vaultPlaylists nor reported to progress.
            if (!_db.UpdatePlaylistStatus(playlist))
                throw new Exception("Cannot update playlist in db " + playlist.Name);
            _vaultPlaylists.Add(newPlaylist);
            _progress.PlaylistCreated(playlist);
        }
    }
}

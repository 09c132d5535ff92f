/*
 * Manages music playlists and tracks by passing each read and write to an IDBProvider and
 * assembling the results. GetPlaylist and the parameterless GetPlaylists load each playlist's
 * Tracks with a second query, while GetPlaylists by row ids does not. Playlists and tracks are
 * looked up by their source and sourceId pair first, so CreatePlaylist and AddTrack return an
 * existing row instead of adding a second one. AddToPlaylist needs a playlist whose Tracks list is
 * already loaded.
 */
using System.Collections.Generic;
using System.IO;
using JalvaRia.Common;
using JalvaRia.Common.Media;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace Domain.DataModel.Media
{
    public class MusicDBHelper
    {
        private IDBProvider _db;
        private ILogging _logging;

        public MusicDBHelper(IDBProvider db, ILogging logging)
        {
            _db = db;
            _logging = logging;

            Log("MusicDBHelper.MusicDBHelper");
        }

        public IDBProvider Db
        {
            get { return _db; }
        }

        internal void Log(string text)
        {
            _logging.LogDebug0("Music_M", text);
        }

        /// <summary>
        /// If a playlist with this source pair already exists, it is returned with its tracks
        /// loaded and name is ignored; only otherwise does the provider create one.
        /// </summary>
        public IPlaylist CreatePlaylist(string source, string sourceId, string name)
        {
            IPlaylist playlist = GetPlaylist(source, sourceId);
            if (playlist == null)
            {
                playlist = _db.CreatePlaylist(source, sourceId, name);
            }
            return playlist;
        }

        public List<ITrack> GetTracks()
        {
            return _db.GetTracks();
        }

        public List<ITrack> GetPendingTracks()
        {
            return _db.GetTrackByStatus(DBConstants.SQLDB_STATUS_PENDING);
        }

        public long[] GetPlaylistOccurences(ITrack track)
        {
            return _db.GetTrackOccurences(track.Id);
        }

        /// <summary>
        /// Returns null when no playlist has this pair; otherwise Tracks is replaced with the
        /// provider's tracks for the playlist Id.
        /// </summary>
        public IPlaylist GetPlaylist(string source, string sourceId)
        {
            IPlaylist playlist = _db.GetPlaylist(source, sourceId);
            if (playlist != null)
            {
                playlist.Tracks = _db.GetTracks(playlist.Id);
            }
            return playlist;
        }

        public ITrack GetTrack(long rowId)
        {
            return _db.GetTrack(rowId);
        }

        /// <summary>
        /// Tracks must be non-null. A track counts as present when its SourceId matches, whatever
        /// its Source. Example: with SourceIds "a" and "b" loaded, adding "b" replaces entry 1 with
        /// a fresh copy and adds no link, while adding "c" links it by Id and appends the reloaded
        /// track.
        /// </summary>
        public IPlaylist AddToPlaylist(IPlaylist playlist, ITrack track)
        {
            int trackIndex = playlist.Tracks.FindIndex(t => t.SourceId == track.SourceId);
            if (trackIndex < 0)
            {
                _db.AddTrackToPlaylist(playlist.Id, track.Id);
                playlist.Tracks.Add(_db.GetTrack(track.Source, track.SourceId));
            }
            else
            {
                playlist.Tracks[trackIndex] = _db.GetTrack(track.Source, track.SourceId);
            }
            return playlist;
        }

        public bool DeletePlaylist(string source, string sourceId)
        {
            return _db.DeletePlaylist(source, sourceId);
        }

        /// <summary>
        /// Makes one provider call per id, in the given order, so the list has as many entries as
        /// rowIds; Tracks are not filled here.
        /// </summary>
        public List<IPlaylist> GetPlaylists(long[] rowIds)
        {
            List<IPlaylist> playlists = new List<IPlaylist>();
            foreach (long rowId in rowIds)
            {
                playlists.Add(_db.GetPlaylist(rowId));
            }
            return playlists;
        }

        public bool UpdatePlaylistStatus(IPlaylist playlist)
        {
            return _db.UpdatePlaylistStatus(playlist);
        }

        public List<IPlaylist> GetPlaylists()
        {
            List<IPlaylist> playlists = _db.GetPlaylists();
            foreach (IPlaylist playlist in playlists)
            {
                playlist.Tracks = _db.GetTracks(playlist.Id);
            }
            return playlists;
        }

        /// <summary>
        /// An existing track with the same Source and SourceId is returned as stored, without File
        /// set. Otherwise the music-origin file row for the full path is reused, or added as an
        /// upload, and the new track gets ParentFile and File.
        /// </summary>
        public ITrack AddTrack(ITrack track)
        {
            ITrack newTrack = _db.GetTrack(track.Source, track.SourceId);
            if (newTrack == null)
            {
                FileEntity fileEntity = _db.GetFileLocal(track.File.FullName, DBConstants.ORIGIN_MEDIA_MUSIC)
                    ?? _db.AddFileLocal(track.File.FullName, track.File.Length, DBConstants.SQLDB_OPERATION_UPLOAD, DBConstants.ORIGIN_MEDIA_MUSIC);
                newTrack = _db.AddTrack(track.Source, track.SourceId, track.Name, track.Album, track.Artist, fileEntity, track.Selected);
                newTrack.ParentFile = fileEntity;
                newTrack.File = track.File;
            }
            return newTrack;
        }

        /// <summary>
        /// Same steps as AddTrack(ITrack) with the values passed separately; file is read only when
        /// the track is new.
        /// </summary>
        public ITrack AddTrack(string source, string sourceId, string name, string album, string artist,FileInfo file, bool selected)
        {
            ITrack newTrack = _db.GetTrack(source, sourceId);
            if (newTrack == null)
            {
                FileEntity fileEntity = _db.GetFileLocal(file.FullName, DBConstants.ORIGIN_MEDIA_MUSIC)
                    ?? _db.AddFileLocal(file.FullName, file.Length, DBConstants.SQLDB_OPERATION_UPLOAD, DBConstants.ORIGIN_MEDIA_MUSIC);
                newTrack = _db.AddTrack(source, sourceId, name, album,artist, fileEntity, selected);
                newTrack.ParentFile = fileEntity;
                newTrack.File = file;
            }
            return newTrack;
        }
    }
}

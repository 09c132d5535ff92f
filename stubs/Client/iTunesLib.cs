// Stand-in for the iTunes COM type library (iTunesLib): the types the iTunes wizard calls. The
// library is the music folder named by the environment variable SYNCDRIVE_MUSIC_FOLDER (default:
// the user's Music folder); each audio file in it is a track, its folders Artist/Album.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace iTunesLib
{
    public enum ITTrackKind
    {
        ITTrackKindUnknown,
        ITTrackKindFile
    }

    public delegate void _IiTunesEvents_OnCOMCallsEnabledEventEventHandler();

    public interface IITTrack
    {
        string Name { get; }
        string Artist { get; }
        string Album { get; }
        int Size { get; }
        ITTrackKind Kind { get; }
    }

    public interface IITFileOrCDTrack : IITTrack
    {
        string Location { get; }
    }

    public interface IITTrackCollection : IEnumerable
    {
        int Count { get; }
    }

    public interface IITLibraryPlaylist
    {
        IITTrackCollection Tracks { get; }
    }

    public interface iTunesApp
    {
        IITLibraryPlaylist LibraryPlaylist { get; }
        event _IiTunesEvents_OnCOMCallsEnabledEventEventHandler OnCOMCallsEnabledEvent;
    }

    public class iTunesAppClass : iTunesApp, IITLibraryPlaylist
    {
        private static readonly string[] AudioExtensions = { ".mp3", ".m4a", ".aac", ".wav", ".aiff", ".flac" };

        public static string MusicFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SYNCDRIVE_MUSIC_FOLDER");
                return string.IsNullOrEmpty(folder) ? Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) : folder;
            }
        }

        /// <summary>
        /// iTunes raises this when it accepts calls again after refusing them (a modal dialog is
        /// open); the stand-in never refuses a call, so it never raises it.
        /// </summary>
        public event _IiTunesEvents_OnCOMCallsEnabledEventEventHandler OnCOMCallsEnabledEvent;

        public IITLibraryPlaylist LibraryPlaylist
        {
            get { return this; }
        }

        public IITTrackCollection Tracks
        {
            get
            {
                List<IITTrack> tracks = new List<IITTrack>();
                if (Directory.Exists(MusicFolder))
                {
                    foreach (string file in Directory.GetFiles(MusicFolder, "*", SearchOption.AllDirectories))
                    {
                        if (Array.IndexOf(AudioExtensions, Path.GetExtension(file).ToLowerInvariant()) >= 0)
                            tracks.Add(new FileTrack(file));
                    }
                }
                return new TrackCollection(tracks);
            }
        }

        private class TrackCollection : IITTrackCollection
        {
            private readonly List<IITTrack> _tracks;

            public TrackCollection(List<IITTrack> tracks)
            {
                _tracks = tracks;
            }

            public int Count
            {
                get { return _tracks.Count; }
            }

            public IEnumerator GetEnumerator()
            {
                return _tracks.GetEnumerator();
            }
        }

        private class FileTrack : IITFileOrCDTrack
        {
            private readonly FileInfo _file;

            public FileTrack(string path)
            {
                _file = new FileInfo(path);
            }

            public string Name { get { return Path.GetFileNameWithoutExtension(_file.Name); } }
            public string Album { get { return _file.Directory.Name; } }
            public string Artist { get { return _file.Directory.Parent == null ? "" : _file.Directory.Parent.Name; } }
            public int Size { get { return (int)_file.Length; } }
            public ITTrackKind Kind { get { return ITTrackKind.ITTrackKindFile; } }
            public string Location { get { return _file.FullName; } }
        }
    }
}

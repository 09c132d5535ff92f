/*
 * Holds one track row in the base record's column dictionary, filled either from a query reader or
 * from the source, names and selection flag given to the constructor, and turns it into INSERT
 * text for the track table. The file on disk and the parent file travel with the record, and
 * DBPlaylist's Size reads ParentFile.Length for each track, so ParentFile must be set before that
 * sum.
 */
using JalvaRia.Common;
using JalvaRia.Common.Media;
using System.Data.SQLite;
using System.IO;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    /// <summary>
    /// Track row. File and ParentFile are held in memory only and are not columns.
    /// </summary>
    public class DBTrack : DBRecord, ITrack
    {
        FileInfo _FileOnDisk;
		FileEntity _parentFile;

        public DBTrack(SQLiteDataReader reader) : base(reader)
        {
        }

        /// <summary>
        /// Sets no rowid or parent, so Id and Parent throw on a new track until RowId and Parent
        /// are set. A null name, artist or album stays null: its getter returns null rather than
        /// "", and Insert writes NULL for it.
        /// </summary>
        public DBTrack(string source, string sourceId, string name, string album, string artist, FileInfo file, bool selected)
        {
            _data.Add("sourceId", sourceId);
            _data.Add("source", source);
            _data.Add("name", name);
            _data.Add("artist", artist);
            _data.Add("album", album);
            // Written as 1L so that ToLong can cast it; a plain int would make the cast throw.
            _data.Add("status", 1L);
            Selected = selected;            
            _FileOnDisk = file;
        }

        public long Parent
        {
            get
            {
                return ToLong("parent");
            }
            set { Add("parent", value); }
        }

        /// <summary>
        /// Read-only here: new tracks get 1 from the constructor, and loaded rows keep their stored
        /// status.
        /// </summary>
        public long Status
        {
            get
            {
                return ToLong("status");
            }
        }

        public long Id
        {
            get { return ToLong("rowid"); }
        }

        public string Source
        {
            get { return ToString("source", ""); }
        }

        public string SourceId
        {
            get { return ToString("sourceId", ""); }
        }

        public string Name
        {
            get { return ToString("name", ""); }
        }

        public string Artist
        {
            get { return ToString("artist", ""); }
        }

        public string Album
        {
            get { return ToString("album", ""); }
        }

        public FileInfo File
        {
            get { return _FileOnDisk; }
            set { _FileOnDisk = value; }
        }

        public bool Selected
        {
            get
            {
                return ToLong("selected") == 1 ? true : false;
            }

            set
            {
                // The int goes to Add(string, long), so a long is stored, as in DBPlaylist.
                Add("selected", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Writes only the columns present, so parent appears only once Parent has been set.
        /// </summary>
        public string SqlInsert
        {
            get
            {
                return Insert("track");
            }
        }

		public FileEntity ParentFile
		{
			get => _parentFile;
			set => _parentFile = value;
		}
	}
}

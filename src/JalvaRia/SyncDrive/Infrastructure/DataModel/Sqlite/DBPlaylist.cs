/*
 * A playlist row in the playlist table, with a track list kept only in memory. The creating
 * constructor fills name, source, sourceId, selected, lastupdate and status, so a new playlist
 * renders a complete INSERT. Update rewrites the chosen columns of the row matched by its rowid.
 */
using JalvaRia.Common.Media;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBPlaylist : DBRecord, IPlaylist
    {
        /// <summary>
        /// Tracks are not columns, so neither SqlInsert nor Update writes them.
        /// </summary>
        List<ITrack> _tracks = new List<ITrack>();

        public DBPlaylist(SQLiteDataReader reader) : base(reader)
        {
        }

        public DBPlaylist(string source, string sourceId, string name, bool selected)
        {
            // Plain _data.Add is enough here because the dictionary is still empty; a repeated key
            // would throw.
            _data.Add("name", name);
            _data.Add("source", source);
            _data.Add("sourceId", sourceId);
            Selected = selected;
            LastUpdate = DateTime.Now;
            Status = 1;
        }

        public long Id
        {
            // Reads the same rowid column as RowId, so it throws if the query did not select
            // rowid.
            get { return ToLong("rowid"); }
        }

        public string Name
        {
            get { return ToString("name", ""); }
        }

        public string Source
        {
            get { return ToString("source", ""); }
        }

        public string SourceId
        {
            get { return ToString("sourceId", ""); }
        }

        public long Size
        {
            get
            {
                // Sums the file length of each track: two tracks of 100 and 250 bytes give 350,
                // and an empty list gives 0.
                long size = 0;
                foreach (var track in _tracks)
                {
                    size += track.ParentFile.Length;
                }
                return size;
            }
        }

        public string uid
        {
            get { return ToString("vaultid", ""); }
            set { Add("vaultid", value); }
        }

        public long Status
        {
            get { return ToLong("status"); }
            set { Add("status", value); }
        }

        public string SqlInsert
        {
            get
            {
                return Insert("playlist");
            }
        }

        public List<ITrack> Tracks
        {
            get { return _tracks; }
            set { _tracks = value;  }
        }

        public bool Selected
        {
            get
            {
                // The setter's int goes to Add(string, long), so ToLong reads a long.
                return ToLong("selected") == 1 ? true : false;
            }

            set
            {
                Add("selected", value ? 1 : 0);
            }
        }

        public DateTime LastUpdate
        {
            get { return DateTime.FromFileTimeUtc(ToLong("lastupdate")); }
            set { Add("lastupdate", value.ToFileTimeUtc()); }
        }

        /// <summary>
        /// For RowId 42 and fields {"name"}, this yields UPDATE playlist SET name='...' WHERE rowid
        /// = 42; rowid must be present or ToLong throws.
        /// </summary>
        public string Update(string[] fields)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append("rowid");
            builder.Append(" = ");
            builder.Append(RowId);

            return Update("playlist", fields, builder.ToString());
        }
    }
}

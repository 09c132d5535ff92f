/*
 * A sync file row for the file table, built from a query result or filled through its setters and
 * rendered as INSERT or UPDATE SQL. Dates are kept as UTC file-time longs. The remote links set
 * through SetLinks live outside the column dictionary, so they never appear in this record's SQL.
 */
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBFile : DBRecord, FileEntity, VaultEntity
    {
        public DBFile(SQLiteDataReader reader) : base(reader)
        {
        }

        public DBFile()
        {
            // Seeds lastupdate so a new record always has that column and the LastUpdate getter
            // cannot throw for a missing key.
            LastUpdate = DateTime.UtcNow;
        }

        public string Local
        {
            get { return ToString("local", ""); }
            set { Add("local", value); }
        }

        public string Remote
        {
            get { return ToString("remote", ""); }
            set { Add("remote", value); }
        }

        public string Hash 
		{
            get { return ToString("hash", ""); }
			set { Add("hash", value); }
		}

        public long Status
        {
            get { return ToLong("status"); }
            set { Add("status", value); }
        }

        public long Operation
        {
            get { return ToLong("operation"); }
            set { Add("operation", value); }
        }

        public long Length
        {
			// Length and Progress read 0 when the column was never set, whereas the other getters
			// throw.
			get { return _data.ContainsKey("length") ? ToLong("length") : 0; }
			set { Add("length", value); }
        }

        public long Progress
        {
			get { return _data.ContainsKey("progress") ? ToLong("progress") : 0; }
			set { Add("progress", value); }
        }

        public DateTime LastUpdate
        {
			get
			{
				return DateTime.FromFileTimeUtc(ToLong("lastupdate"));
			}
			set { Add("lastupdate", value.ToFileTimeUtc()); }
        }

        public string Update(string[] fields, string where)
        {
            return Update("file", fields, where);
        }

		public DateTime RemoteUpdate
		{
			get
			{
				return DateTime.FromFileTimeUtc(ToLong("remoteupdate"));
			}
			set { Add("remoteupdate", value.ToFileTimeUtc()); }
		}

		public long Error
		{
			get { return ToLong("error"); }
			set { Add("error", value); }
		}

		public FolderEntity Parent
		{
			// The setter stores the object itself; the cast assumes that whatever was stored or
			// read under parent is a FolderEntity.
			get { return (FolderEntity)ToObject("parent"); }
            set { Add("parent", value); }
		}

		/// <summary>
		/// Wraps each Link in a DBLink tied to this file's RowId at call time, so rowid must
		/// already be set or ToLong throws. A null argument sets the list to null rather than
		/// emptying it.
		/// </summary>
		public void SetLinks(Link[] links)
		{
			if (links == null)
				_links = null;
			else
			{				
				DBLink dbLink;
				_links = new List<LinkEntity>();

				foreach (var link in links)
				{
					dbLink = new DBLink(link);
					dbLink.Parent = RowId;
					dbLink.ParentType = DBConstants.LINK_PARENT_FILE;
					_links.Add(dbLink);
				}
            }
		}

		public List<LinkEntity> Links
		{
			get { return _links; }
			set { _links = value; }
		}

        public long Origin
        {
            get { return ToLong("origin"); }
            set { Add("origin", value); }
        }

		public string SqlInsert
		{
			get
			{
				return Insert("file");
			}
		}


    }
}

/*
 * A folder row for the folder table, mapping local and remote paths, status, parent, operation and
 * two UTC file-time dates onto columns and rendering INSERT or UPDATE SQL.
 */
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBFolder : DBRecord, FolderEntity, VaultEntity
    {
        public DBFolder(SQLiteDataReader reader) : base(reader)
        {
        }

        public DBFolder()
        {
            // The local time is converted to a UTC file time on store, and lastupdate is present
            // in every new record.
            LastUpdate = DateTime.Now;
        }


        /// <summary>
        /// The caller supplies the WHERE text, which is appended verbatim after the SET list.
        /// </summary>
        public string Update(string[] fields, string where)
        {
            return Update("folder", fields, where);
        }

        public string LocalPath
        {
			get { return ToString("localpath", ""); }
			set { Add("localpath", value); }
        }

        public string RemotePath
        {
			get { return ToString("remotepath", ""); }
			set { Add("remotepath", value); }
        }

        public long Status
        {
			get { return ToLong("status"); }
			set { Add("status", value); }
        }

        public DateTime LastUpdate
        {
			get { return DateTime.FromFileTimeUtc(ToLong("lastupdate")); }
			set { Add("lastupdate", value.ToFileTimeUtc()); }
        }

		public DateTime RemoteUpdate
		{
			get { return DateTime.FromFileTimeUtc(ToLong("remoteupdate")); }
			set { Add("remoteupdate", value.ToFileTimeUtc()); }
		}

		/// <summary>
		/// Unlike DBFile.Parent, a folder's parent is kept as a number.
		/// </summary>
		public long Parent
		{
			get { return ToLong("parent"); }
			set { Add("parent", value); }
		}

		public long Operation
		{
			get { return ToLong("operation"); }
			set { Add("operation", value); }
		}

		public string InsertSql
		{
			get { return Insert("folder"); }
		}
	}
}

/*
 * A watcher row holding one path, read from a query or created from a path and rendered as an
 * INSERT into the watcher table.
 */
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Infrastructure.DataModel;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
	public class SqliteWatcher : DBRecord, WatcherEntity
	{
		public SqliteWatcher(SQLiteDataReader reader) : base(reader)
		{
		}

		public SqliteWatcher(string path)
		{
			Path = path;
		}

		public string Insert
		{
			get
			{
				return Insert("watcher");
			}
		}

		public string Path
		{
			get
			{
				return ToString("path", "");
			}
			set { Add("path", value); }
		}
	}
}

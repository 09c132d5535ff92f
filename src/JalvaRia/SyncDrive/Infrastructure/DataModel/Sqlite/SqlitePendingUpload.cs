/*
 * A pending upload row with a parent id and a rel value, read from a query or filled through
 * setters.
 */
using System.Data.SQLite;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
	public class SqlitePendingUpload : DBRecord, PendingUploadEntity
	{
		public SqlitePendingUpload()
		{}
		public SqlitePendingUpload(SQLiteDataReader reader)
		{
			Populate(reader);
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
		/// Rel shares the additional1 column with the inherited Additional1, so setting either one
		/// changes both.
		/// </summary>
		public string Rel
		{
			get
			{
				return ToString("additional1", "");
			}
			set { Add("additional1", value); }
		}
	}
}

/*
 * Read-only view of an error row: there is only the reader constructor, and each getter pulls one
 * column from the row, throwing if the query did not select it.
 */
using JalvaRia.Common;
using System;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBError : DBRecord, IError
    {
        public DBError(SQLiteDataReader reader) : base(reader)
        {
        }

        public long Parent
        {
            get
            {
                return ToLong("parent");
            }
        }

        public long OperationType
        {
            get
            {
                return ToLong("operator_type");
            }
        }

        public long Operation
        {
            get
            {
                return ToLong("operation");
            }
        }

        public long Count
        {
            get
            {
                return ToLong("_count");
            }
        }

        public long ErrorType
        {
            get
            {
                return ToLong("error_type");
            }
        }

		public DateTime Time
		{
            get
            {
                // _time holds a Windows file time in UTC; a DBNull value reads as 0, which is the
                // file-time epoch.
                return DateTime.FromFileTimeUtc(ToLong("_time"));
            }
		}
    }
}

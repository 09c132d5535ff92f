/*
 * An I/O operation row in io_operations, created with all five values at once or read from a
 * query. Size is kept in the offset column and Token in additional2, so queries and schema must
 * use those column names.
 */
using JalvaRia.Common;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBIoOperation : DBRecord, IIoOperationEntity
    {
        public DBIoOperation(SQLiteDataReader reader) : base(reader)
        {
        }
        /// <summary>
        /// Setting all five properties here gives the record exactly the columns parent, operation,
        /// offset, additional2 and checksum for SqlInsert.
        /// </summary>
        public DBIoOperation(long parent, long operation, long size, string token, string checksum)
        {
            Parent = parent;
            Operation = operation;
            Size = size;
            Token = token;
            Checksum = checksum;
        }

        public string SqlInsert
        {
            get
            {
                return Insert("io_operations");
            }
        }

        public long Parent
        {
            get
            {
                return ToLong("parent");
            }
            set { Add("parent", value); }
        }

        public long Operation
        {
            get
            {
                return ToLong("operation");
            }
            set { Add("operation", value); }
        }

        public long Size
        {
            get
            {
                return ToLong("offset");
            }
            set { Add("offset", value); }
        }

        public string Token
        {
            get
            {
                // A DBNull token reads as an empty string.
                return ToString("additional2", "");
            }
            set { Add("additional2", value); }
        }

        public string Checksum
        {
            get
            {
                return ToString("checksum", "");
            }
            set { Add("checksum", value); }
        }
    }
}

using JalvaRia.SyncDrive.Domain.DataModel;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class SqliteDBTodo : DBRecord, TodoEntity
    {

        public SqliteDBTodo(SQLiteDataReader reader) : base(reader)
        {
        }

        public SqliteDBTodo(string data, long operation)
        {
            Data = data;
            Operation = operation;
        }

        public string Insert
        {
            get
            {
                // This call binds to the inherited Insert(string) method, because a string
                // property cannot be invoked.
                return Insert("todo");
            }
        }

        public string Data
        {
            get
            {
                return ToString("data", "");
            }
            set { Add("data", value); }
        }

        public long Operation
        {
            get
            {
                return ToLong("operation");
            }
            set { Add("operation", value); }
        }
    }
}

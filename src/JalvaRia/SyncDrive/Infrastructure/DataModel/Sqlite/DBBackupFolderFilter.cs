/*
 * A backup folder filter row holding one path, read from a query result or created from a path and
 * rendered as an INSERT into the backupfilters table.
 */
using JalvaRia.SyncDrive.Domain.DataModel;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBBackupFolderFilter : DBRecord, BackupFolderFilter
    {
        public DBBackupFolderFilter(SQLiteDataReader reader) : base(reader)
        {
        }

        public DBBackupFolderFilter(string path)
        {
            _data.Add("path", path);            
        }

        public string SqlInsert
        {
            get
            {
                return Insert("backupfilters");
            }
        }

        public string Path
        {
            get
            {
                // Unlike the ToString helper, this reads the dictionary directly: a missing key
                // throws KeyNotFoundException and a DBNull value yields an empty string.
                return _data["path"].ToString();
            }
        }
    }
}

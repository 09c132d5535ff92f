/*
 * Holds the table names, column names and numeric codes that the data layer uses for its database
 * rows. MusicDBHelper passes SQLDB_STATUS_PENDING, SQLDB_OPERATION_UPLOAD and ORIGIN_MEDIA_MUSIC
 * from here to its provider, and DataModelUtilities re-exports several codes under other names.
 * Column names are plain strings, so constants of different tables often share the same text, and
 * each numeric group (status, origin, operation) is its own code space. Changing a string or a
 * code changes what rows already stored mean, so data written with the old value would no longer
 * match.
 */
namespace JalvaRia.SyncDrive.Domain.DataModel
{
    public class DBConstants
    {
       public const string TABLE_ADDITIONAL_OPERATION_RENAME_TEMP_FILE = "TEMP_FILE_RENAME:";

        // Folder table constants
        public const string TABLE_FOLDER = "folder";
        public const string TABLE_FOLDER_LOCAL_PATH = "localpath";
        public const string TABLE_FOLDER_REMOTE_PATH = "remotepath";
        public const string TABLE_FOLDER_STATUS = "status";
        public const string TABLE_FOLDER_OPERATION = "operation";
        public const string TABLE_FOLDER_ORIGIN = "origin";
        public const string TABLE_FOLDER_LAST_UPDATE = "lastupdate";
        public const string TABLE_FOLDER_ERROR = "error";
        public const string TABLE_FOLDER_PARENT = "parent";
        public const string TABLE_FOLDER_REMOTE_UPDATE = "remoteupdate";

        // File table constants
        public const string TABLE_FILE = "file";
        /// <summary>
        /// The file table's "parent", "status", "operation", "origin", "lastupdate" and "error"
        /// have the same text as the folder columns; they are separate constants, so renaming one
        /// leaves the other unchanged.
        /// </summary>
        public const string TABLE_FILE_PARENT = "parent";
        public const string TABLE_FILE_LOCAL = "local";
        public const string TABLE_FILE_REMOTE = "remote";
        public const string TABLE_FILE_STATUS = "status";
        public const string TABLE_FILE_LAST_UPDATE = "lastupdate";
        public const string TABLE_FILE_HASH = "hash";
        public const string TABLE_FILE_OPERATION = "operation";
        public const string TABLE_FILE_ERROR = "error";
        public const string TABLE_FILE_ORIGIN = "origin";
        /// <summary>
        /// TABLE_REMOTE_UPDATE has no FILE in its name but sits with the file columns and has the
        /// same text as TABLE_FOLDER_REMOTE_UPDATE.
        /// </summary>
        public const string TABLE_REMOTE_UPDATE = "remoteupdate";
        public const string TABLE_FILE_PROGRESS = "progress";
        public const string TABLE_FILE_LENGTH = "length";

        /// <summary>
        /// FIELD_ORIGIN has the same text as TABLE_FILE_ORIGIN and TABLE_FOLDER_ORIGIN, so it names
        /// the origin column of both tables.
        /// </summary>
        public const string FIELD_ORIGIN = "origin";

        // Watcher table constants
        public const string TABLE_WATCHER = "watcher";
        public const string TABLE_WATCHER_PATH = "path";
        public const string TABLE_WATCHER_REPOSITORY = "repository";

        // Todo Table constants
        public const string TABLE_TODO = "todo";
        public const string TABLE_TODO_OPERATION = "operation";
        public const string TABLE_TODO_DATA = "data";
        public const string TABLE_FIELD_ADDITIONAL1 = "additional1";
        public const string ROWID = "rowid";


        public const string TABLE_PENDING_UPLOADS = "pending_uploads";
        public const string TABLE_PENDING_UPLOAD_ADDITIONAL1 = "additional1";
        public const string TABLE_PENDING_UPLOAD_PARENT = "parent";

        public const string TABLE_IO_OPERATIONS = "io_operations";
        public const string TABLE_IO_OPERATIONS_PARENT = "parent";
        public const string TABLE_IO_OPERATIONS_OPERATION = "operation";
        public const string TABLE_IO_OPERATIONS_OFFSET = "offset";
        public const string TABLE_IO_OPERATIONS_CHECKSUM = "checksum";
        /// <summary>
        /// The io operation token is kept in the column named "additional2", so the constant's name
        /// and its column text differ; a query naming a "token" column would not find it.
        /// </summary>
        public const string TABLE_IO_OPERATIONS_TOKEN = "additional2";


        public const string TABLE_LINK = "links";
        public const string TABLE_LINK_PARENT = "parent";
        /// <summary>
        /// Codes for the parent_type column of a link row, 1 for a file parent and 2 for a folder
        /// parent.
        /// </summary>
        public const long LINK_PARENT_FILE = 1;
        public const long LINK_PARENT_FOLDER = 2;
        public const string TABLE_LINK_PARENT_TYPE = "parent_type";
        public const string TABLE_LINK_REL = "rel";
        public const string TABLE_LINK_HREF = "href";
        public const string TABLE_LINK_RANGE = "range";
        public const string TABLE_LINK_LENGTH = "length";
        public const string TABLE_LINK_CHECKSUM = "checksum";
        public const string TABLE_BACKUP_FILTERS = "backupfilters";
        public const string TABLE_BACKUP_FILTERS_PATH = "path";

        public const string TABLE_PLAYLIST = "playlist";
        public const string TABLE_PLAYLIST_NAME = "name";
        public const string TABLE_PLAYLIST_STATUS = "status";
        public const string TABLE_PLAYLIST_VAULT_ID = "vaultid";
        /// <summary>
        /// Playlist and track rows are both identified by source and sourceId; MusicDBHelper looks
        /// up this pair before creating either.
        /// </summary>
        public const string TABLE_PLAYLIST_SOURCE_ID = "sourceId";
        public const string TABLE_PLAYLIST_SOURCE = "source";
        public const string TABLE_PLAYLIST_LATSTUPDATE = "lastupdate";
        public const string TABLE_PLAYLIST_SELECTED = "selected";

        public const string TABLE_TRACK = "track";
        public const string TABLE_TRACK_SOURCE_ID = "sourceId";
        public const string TABLE_TRACK_SOURCE = "source";
        public const string TABLE_TRACK_STATUS = "status";
        public const string TABLE_TRACK_ALBUM = "album";
        public const string TABLE_TRACK_NAME = "name";
        public const string TABLE_TRACK_ARTIST = "artist";
        public const string TABLE_TRACK_PARENT = "parent";
        public const string TABLE_TRACK_SELECTED = "selected";

        /// <summary>
        /// Links playlists to tracks through its playlist and track columns;
        /// MusicDBHelper.AddToPlaylist writes here only for tracks not yet in the loaded list.
        /// </summary>
        public const string TABLE_PLAYLIST_TRACK = "playlist_track";
        public const string TABLE_PLAYLIST_TRACK_PLAYLIST = "playlist";
        public const string TABLE_PLAYLIST_TRACK_TRACK = "track";

        public const string TABLE_ERROR = "error_data";
        public const string TABLE_ERROR_PARENT = "parent";
        public const string TABLE_ERROR_OPERATION_TYPE = "operator_type";
        public const string TABLE_ERROR_OPERATION = "operation";
        /// <summary>
        /// The error count and time columns start with an underscore, unlike the other column names
        /// here.
        /// </summary>
        public const string TABLE_ERROR_COUNT = "_count";
        public const string TABLE_ERROR_TIME = "_time";
        public const string TABLE_ERROR_TYPE = "error_type";

        /// <summary>
        /// Constants for the possible file/folder states
        /// </summary>
        public const long SQLDB_STATUS_ERROR = -1;
        /// <summary>
        /// Status codes run from -1 for error up to 5. MusicDBHelper.GetPendingTracks asks for
        /// tracks with SQLDB_STATUS_PENDING (1), and DataModelUtilities names 1 DBStatusStandBy and
        /// 5 DBStatusReady.
        /// </summary>
        public const long SQLDB_STATUS_NONE = 0;
        public const long SQLDB_STATUS_PENDING = 1;
        public const long SQLDB_STATUS_PROGRESS = 2;
        public const long SQLDB_STATUS_SYNCED = 3;
        public const long SQLDB_STATUS_PAUSED = 4;
        public const long SQLDB_STATUS_PENDING_ASSEMBLY = 5; // file downloaded, pending renaming

        public const long ORIGIN_SYNC=1;
        public const long ORIGIN_BACKUP=2;
        public const long ORIGIN_AWAITING_PROCESSING = 3;
        public const long ORIGIN_UNDEFINED = -1;
        public const long ORIGIN_SYNC_NO_UPLOAD = 4;

        /// <summary>
        /// Marks the file rows that MusicDBHelper.AddTrack looks up and creates for music tracks.
        /// </summary>
        public const long ORIGIN_MEDIA_MUSIC = 10;

        /// <summary>
        /// Constants for the possible file/folder operations
        /// </summary>
        public const long SQLDB_OPERATION_UPLOAD = 1;
        /// <summary>
        /// MusicDBHelper.AddTrack creates new music file rows with SQLDB_OPERATION_UPLOAD (1),
        /// declared just above.
        /// </summary>
        public const long SQLDB_OPERATION_DOWNLOAD = 2;
        public const long SQLDB_OPERATION_DELETE_REMOTE = 3;
        public const long SQLDB_OPERATION_DELETE_LOCAL = 4;
        public const long SQLDB_OPERATION_RENAME_REMOTE = 5;
        public const long SQLDB_OPERATION_RENAME_LOCAL = 6;
        /// <summary>
        /// 10 and 11 repeat in EntityConstants, and 10 is also ORIGIN_MEDIA_MUSIC in the origin
        /// group, so a code means something only together with the column it was read from.
        /// </summary>
        public const long SQLDB_OPERATION_BACKUP_TODO = 10;
        public const long SQLDB_OPERATION_REMOVE_BACKUP_TODO = 11;
        public const long SQLDB_OPERATION_PROCESS_TEMP_FILE = 12;
    }
}

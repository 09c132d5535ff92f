using System;
using System.Collections.Generic;
using System.IO;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.Common;
using JalvaRia.Common.Media;

namespace JalvaRia.SyncDrive.Domain.DataModel
{
    /// <summary>
    /// Persistence contract for sync, backup and music state; most lookups are scoped by origin, so
    /// the same path may exist once per origin.
    /// </summary>
    public interface IDBProvider: IDisposable
    {
        /// <summary>
        /// Subscribers get file modification and music track progress notifications through these
        /// two events, with arguments set by the handler delegate types.
        /// </summary>
        event FileModifiedHandler OnFileModified;
        event MusicTrackProgressHandler OnMusicTrackProgress;
                
        List<FileEntity> GetLastModified(long limit);
        /// <summary>
        /// Create, CreateSchema and ApplySchemaDelta are separate steps, and each returns a bool
        /// for the caller to check.
        /// </summary>
        bool Create();
        bool CreateSchema();
        bool ApplySchemaDelta();
        bool Flush();
        /// <summary>
        /// ExecuteCommand runs a SQL string built by the caller and returns an int.
        /// </summary>
        int ExecuteCommand(string sql);
        int GetCountOfNormalizedEntriesLike(string filter, string folder);
        bool RemoveJob(long parent);

        // Todo management
        TodoEntity AddTodo(string data, long operation);
        void RemoveTodo(string data);
        List<TodoEntity> GetTodo();

        // Watcher
        WatcherEntity AddWatcher(string path);
        bool RemoveWatcher(string path);
        List<WatcherEntity> GetWatchers();
        WatcherEntity GetWatcher(string path);


        /// <summary>
        /// Pending uploads pair a parent row id with a relative path (Rel). Applying one and
        /// looking one up both go through the parent id alone.
        /// </summary>
        List<PendingUploadEntity> GetPendingUploads();
        bool AddPendingUpload(long parent, string rel);
        bool ApplyPendingUpload(long parent);
        PendingUploadEntity GetPendingUploadByParent(long parent);
        /// <summary>
        /// folders is passed by ref so the call can add to the caller's set; OnlyFilesInError
        /// reports whether the only pending rows are in error.
        /// </summary>
        bool AreTherePendingOperations(ref HashSet<string> folders, out bool OnlyFilesInError, bool excludeUploads);

        /// <summary>
        /// IO records are grouped by parent row and operation code, and RemoveIOs clears a whole
        /// group rather than a single record.
        /// </summary>
        List<IIoOperationEntity> GetIOs(long parent, long operation);
        IIoOperationEntity AddIO(long parent, long operation, long size, string token, string checksum);
        bool RemoveIOs(long parent, long operation);

        /// <summary>
        /// Folder lookups take a path together with an origin, so the same path can map to a
        /// different row for each origin. The AddFolderLocal(string) overload has no origin
        /// argument.
        /// </summary>
        FolderEntity GetFolderByLocalPath(string path, long origin);
        FolderEntity AddFolderLocal(string path);
        FolderEntity AddFolderForBackup(string path);
        FolderEntity AddFolderLocal(string path, long origin);
        void AddFolderForAwaitingProcessing(string path);
        /// <summary>
        /// The params array names the fields to write, so a caller lists the columns it changed.
        /// </summary>
        bool Update(FolderEntity folder, params string[] fields);
        bool RemoveFolder(long rowId);
        FolderEntity GetFolderByRemotePath(string path, long origin);
        bool MarkFolderForDeleteFromRemotePath(string remotePath, long origin);
        /// <summary>
        /// GetFoldersRemote and GetFoldersLocal return a dictionary keyed by string rather than a
        /// list.
        /// </summary>
        Dictionary<string, FolderEntity> GetFoldersRemote(string path, long origin);
        FolderEntity AddFolderRemote(string path);
        void ClearFolderOperation(FolderEntity folder);
        Dictionary<string, FolderEntity> GetFoldersLocal(string path, long origin);
        /// <summary>
        /// Two overloads take the wait as milliseconds or as a TimeSpan.
        /// </summary>
        FolderEntity GetNextFolder(long status, long operation, long origin, Int32 timeout);
        FolderEntity GetNextFolder(long status, long operation, long origin, TimeSpan t);
        long GetRootStatus(string root);
        bool MarkFolderForDeleteFromRemote(string remotePath, long origin);
        void SetFolderStatus(FolderEntity folder);
        /// <summary>
        /// Both remote paths are passed by ref so the call can write the current and old paths
        /// back.
        /// </summary>
        bool IsParentPendingRename(long parentRowId, ref string currentRemotePath, ref string oldRemotePath);
        bool ChangeLocalAndRemoteFolder(FolderEntity folder, string newPath, long origin);
        bool MarkFolderForRenameFromLocalPath(string oldPath, string newPath, long origin);
        void UpdateFolderRemotePathCascade(FolderEntity folder, string path);
        void UpdateFolderStatus(FolderEntity folder);
        FolderEntity AddFolderRemote(string remotePath, string localPath);
        bool UpdateFromRename(FolderEntity folder, params string[] fields);
        bool FolderContainsKey(FolderEntity folder, string key);
        void SetCurrentFolderStatus(FolderEntity folder);
        /// <summary>
        /// Results are added to the caller's list passed by ref, not returned.
        /// </summary>
        void GetFoldersForProcessing(ref List<FolderEntity> Folders,long status,long operation, long origin);
        void GetFoldersFromParentPath(ref List<FolderEntity> Folders, string localParentPath, long origin);
        bool UpdateFileProgress(FileEntity file, long progress, long size);
        FileEntity GetFile(long rowID);
        /// <summary>
        /// The three GetFileLocal overloads look a file up by full path and origin, by parent row
        /// id and name, or by parent path, name and origin. MusicDBHelper calls the path-and-origin
        /// form with the music origin and falls back to AddFileLocal when it returns null.
        /// </summary>
        FileEntity GetFileLocal(string path, long origin);
        FileEntity GetFileLocal(long parent, string name);
        FileEntity GetFileLocal(string parent, string name, long origin);
        /// <summary>
        /// This overload adds an extra additional1 string. MusicDBHelper uses the four-argument
        /// form with the upload operation and the music origin.
        /// </summary>
        FileEntity AddFileLocal(string path, long length, long operation, long origin, string additional1);
        FileEntity AddFileLocal(string path, long length, long operation, long origin);
        FileEntity AddFileForUpload(string path, long origin);
        bool Remove(FileEntity file);
        string ResetPartialDownload();
        long SumTotalOfPendingFilesOnDisk();
        bool FileChanged(string path, long origin);
        List<FileEntity> GetFilesLocal(string parentPath, long origin);
        /// <summary>
        /// The two GetNextFile overloads differ only in whether an origin filter is passed.
        /// </summary>
        FileEntity GetNextFile(long status, long operation, long origin);
        FileEntity AddFileRemote(VaultFile file, long operation, long origin);
        List<FileEntity> GetFilesRemote(string parentPath, long origin);
        bool ChangeLocalAndRemoteFilename(FileEntity file, string newLocalAndRemoteFilename);
        bool MarkFileForRenameFromLocalPath(string oldPath, string newPath, long origin);
        bool MarkFileForDeleteFromRemote(string remotePath, string remoteName, long origin);
        bool UpdateByRemote(FileEntity file, string[] fields);
        bool UpdateStatus(FileEntity file, long status);
        /// <summary>
        /// Files have three update forms: a fields array with a forceRemote flag, a params fields
        /// list, and UpdateByRemote.
        /// </summary>
        bool Update(FileEntity file, string[] fields, bool forceRemote);
        bool Update(FileEntity file, params string[] fields);
        FileEntity GetNextFile(long status, long operation);
        FileEntity GetFileRemote(string parent, string name, long origin);
        /// <summary>
        /// Both matching-renamed lookups take a parent, the original name and a hash, and one
        /// overload also takes an origin.
        /// </summary>
        FileEntity GetMatchingRenamedFileLocal(string parent, string originalname, string hash, long origin);
        FileEntity GetMatchingRenamedFileLocal(long parent, string orignalname, string hash);
        void GetFilesForProcessing(ref List<FileEntity> Files, long status, long operation, long origin);
        long GetPrevailingFileStatus();
        FileEntity AddTempFileForProcessing(string path, long origin);
        bool PrepareTempFileForUpload(string tempPath, string targetPath, long origin);
        bool PurgeTempFiles();
        void GetTempFilesForProcessing(ref List<FileEntity> Files);
        FileEntity FindTempFile(string path);
        /// <summary>
        /// Both pending counts come back through ref ints, so the caller supplies the variables.
        /// </summary>
        void GetCountOfFilesPending(ref int pendingUpload, ref int pendingDownload);
        HashSet<string> GetBackupFiltersByFolder(string folder);
        bool AddBackupFilter(string path);
        bool DeleteBackupFilter(string path);
        int DeleteBackupFiltersFromParent(string parent);
        long GetFolderRowId(string local);
        /// <summary>
        /// The Quick inserts return a row id instead of an entity, for bulk inserts.
        /// </summary>
        long QuickPathInsert(string local, string remote, long parent, long operation, long status, long origin);
        long QuickFileInsert(long parent, string localName, string remoteName, long status, long operation, long origin, long length);
        int DeleteFolderRecursively(long rowId);
        long GetFileCount(long status, long origin);
        long GetFolderCount(long status, long origin);
        List<FileEntity> GetFiles(long status, long origin);
        FileEntity AddSyncedFileLocal(string path, long length);

        /// <summary>
        /// Playlists and tracks are keyed by a source and a source id. MusicDBHelper checks
        /// GetPlaylist and GetTrack before it calls CreatePlaylist and AddTrack, so creating
        /// through the helper does not add a second row for the same key.
        /// </summary>
        IPlaylist CreatePlaylist(string source, string sourceId, string name);
        IPlaylist GetPlaylist(string source, string sourceId);
        List<IPlaylist> GetPlaylists();
        bool DeletePlaylist(string source, string sourceId);

        /// <summary>
        /// GetTracks(long) returns the tracks of one playlist, while the parameterless GetTracks
        /// lists all tracks.
        /// </summary>
        List<ITrack> GetTracks(long playlistId);
        List<ITrack> GetTrackByStatus(long status);
        ITrack GetTrack(string source, string sourceId);
        ITrack AddTrack(string source, string sourceId,string name,string album, string artist, FileEntity file, bool selected);

        bool AddTrackToPlaylist(long playlistId, long trackId);

        List<ITrack> GetTracks();
        /// <summary>
        /// Returns row ids as a long array. MusicDBHelper exposes this as GetPlaylistOccurences,
        /// and its GetPlaylists(long[]) turns such ids into playlists.
        /// </summary>
        long[] GetTrackOccurences(long trackId);
        IPlaylist GetPlaylist(long id);
        bool UpdatePlaylistStatus(IPlaylist playlist);
        ITrack GetTrack( long rowId);

        /// <summary>
        /// The four music totals come back as out parameters: counts and byte sizes, both for
        /// uploaded files and for all files.
        /// </summary>
        void GetMusicFiles(out long uploaded, out long total, out long uploadedBytes, out long totalBytes);

        /// <summary>
        /// Removes both file and folder rows for one origin and returns a long.
        /// </summary>
        long DeleteFilesAndFoldersByOrigin(long origin);

        /// <summary>
        /// A status of -1 (SQLDB_STATUS_ERROR) is the default argument.
        /// </summary>
        long GetCountOfFilesByOrigin(long origin, long status = -1);
        FileEntity GetLastModifiedFileByOrigin(long origin);
        FileEntity GetLastModifiedFileByOperation(long operation);
    }

    /// <summary>
    /// A backup filter is a read-only path. The provider adds and deletes filters by path through
    /// AddBackupFilter and DeleteBackupFilter.
    /// </summary>
    public interface BackupFolderFilter
    {
        string Path { get; }
    }
    public interface TodoEntity
    {
        string Data { get; set; }
        long Operation { get; set; }
    }

    public interface WatcherEntity
    {
        string Path { get; set; }
    }

    public interface PendingUploadEntity
    {
        string Rel { get; set; }
        long Parent { get; set; }
    }
}

using System;

namespace JalvaRia.Common
{
    /// <summary>
    /// A file row of the sync database.
    /// </summary>
    public interface FileEntity
    {
        long RowId { get; }
        FolderEntity Parent { get; set; }
        string Local { get; set; }
        string Remote { get; set; }
        string Hash { get; set; }
        long Status { get; set; }
        long Operation { get; set; }
        long Origin { get; set; }
        long Length { get; set; }
        long Progress { get; set; }
        long Error { get; set; }
        string Additional1 { get; set; }
        DateTime LastUpdate { get; set; }
        DateTime RemoteUpdate { get; set; }
    }

    public static class FileEntityExtensions
    {
        /// <summary>
        /// True when the database has no row for the file (lookups answer null).
        /// </summary>
        public static bool IsNull(this FileEntity file)
        {
            return file == null;
        }
    }
}

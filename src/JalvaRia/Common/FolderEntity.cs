using System;

namespace JalvaRia.Common
{
    /// <summary>
    /// A folder row of the sync database; Parent is the parent folder's row id.
    /// </summary>
    public interface FolderEntity
    {
        long RowId { get; }
        long Parent { get; set; }
        string LocalPath { get; set; }
        string RemotePath { get; set; }
        long Status { get; set; }
        long Operation { get; set; }
        long Origin { get; set; }
        string Additional1 { get; set; }
        DateTime LastUpdate { get; set; }
        DateTime RemoteUpdate { get; set; }
    }
}

using System.Collections.Generic;
using System.IO;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Maps vault paths to the drive and tells which local files are not synced.
    /// </summary>
    public static class PathResolver
    {
        /// <summary>
        /// Hidden, system and temporary files are not synced, nor files under a path excluded by a
        /// backup filter.
        /// </summary>
        public static bool ShouldFilter(FileSystemInfo f)
        {
            if ((f.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary)) != 0)
                return true;

            IDBProvider db = DomainDirector.ProviderManager.DB;
            string folder = Path.GetDirectoryName(f.FullName);
            if (db == null || folder == null)
                return false;
            foreach (string filter in db.GetBackupFiltersByFolder(folder))
            {
                if (f.FullName == filter || f.FullName.StartsWith(filter + Path.DirectorySeparatorChar))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Every folder on the way to remotePath, from the vault root (the drive), keyed by its vault
        /// path, with its path on the drive.
        /// </summary>
        public static Dictionary<string, string> ResolveRemotePathToLocal(string drivePath, string remotePath)
        {
            Dictionary<string, string> folders = new Dictionary<string, string>();
            folders.Add("/", DataModelUtilities.NormalizeLocalPath(drivePath));
            string remote = "";
            string local = drivePath.TrimEnd(Path.DirectorySeparatorChar);
            foreach (string name in remotePath.Split(new char[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                remote += "/" + name;
                local += Path.DirectorySeparatorChar + name;
                folders.Add(remote, local);
            }
            return folders;
        }
    }
}

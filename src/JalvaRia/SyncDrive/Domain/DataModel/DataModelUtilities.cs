using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JalvaRia.SyncDrive.Domain.DataModel
{
    public class DataModelUtilities
    {
        // Row codes as the drive monitors read them (DBConstants values).
        public const long DBOperationUpload = DBConstants.SQLDB_OPERATION_UPLOAD;
        public const long DBOperationRename = DBConstants.SQLDB_OPERATION_RENAME_REMOTE;
        public const long DBOriginISync = DBConstants.ORIGIN_SYNC;
        public const long DBOriginCloudcells = DBConstants.ORIGIN_BACKUP;
        // Rows that are not uploaded again when changed locally (e.g. the installed help files).
        public const long DBOriginRemote = DBConstants.ORIGIN_SYNC_NO_UPLOAD;
        public const long DBStatusStandBy = DBConstants.SQLDB_STATUS_PENDING;
        public const long DBStatusReady = DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY;

        /// <summary>
        /// Used to format a file size
        /// 
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
        private static extern long StrFormatByteSize(
            long fileSize,
            [MarshalAs(UnmanagedType.LPTStr)]
                System.Text.StringBuilder buffer,
            int bufferSize);


        /// <summary>
        /// Format a file size (in bytes) to human readable form (kB (kilobytes), MB (megabytes), GB (Gigabytes), 
        /// depending on the size
        /// </summary>
        public static string FormatSize(long size) {
            // An empty string is returned when the Shell call fails.
            string formattedSize = "";
            // Alloc a buffer to get file size friendly size format.
            System.Text.StringBuilder buff = new System.Text.StringBuilder(50);
            // Format the file size using function StrFormatByteSize
            if (StrFormatByteSize(size, buff, 50) > 0) { 
                formattedSize = buff.ToString();
            }
            return formattedSize;
        }

        
        /// <summary>
        /// Notify windows explorer that an object has change (e.g. display its new icon)
        /// </summary>
        public static void UpdateExplorerObject(string obj)
        {
            // The path is passed as an unmanaged UTF-16 string because of SHCNF_PATHW; the buffer
            // is freed only after the synchronous, flushed notify.
            IntPtr pathPtr = Marshal.StringToHGlobalUni (obj);
            Common.Imports.SHChangeNotify(Common.Imports.HChangeNotifyEventID.SHCNE_ATTRIBUTES,
                Common.Imports.HChangeNotifyFlags.SHCNF_PATHW|Common.Imports.HChangeNotifyFlags.SHCNF_FLUSH, pathPtr, IntPtr.Zero);
            Marshal.FreeHGlobal(pathPtr);
        }




        /// <summary>
        /// Generate a local path (e.g. "C:/folder/file.txt") to remote path (e.g. "/C/folder/file.txt")
        /// </summary>
        public static string GenerateRemotePathOptionallyWithRoot(string localPath, bool withRoot)
        {
            if (localPath.Length == 0) throw new ArgumentException("localPath");
            System.Text.StringBuilder remotePath = new System.Text.StringBuilder();

            string rest = localPath;
            // Example: "C:\folder\file.txt" gives rest "/folder/file.txt" and, with the root,
            // "/C/folder/file.txt". The drive letter is the character before the colon (the drive
            // link "<dir>/V:" under Mono); a path without a drive has no root part.
            int colon=localPath.IndexOf(':');
            if (colon > 0) {
                remotePath.Append('/');
                remotePath.Append(localPath[colon - 1]);
                rest = localPath.Substring(colon+1);
            }
            rest = rest.Replace(System.IO.Path.DirectorySeparatorChar, '/');
            if (rest.Length == 0) rest = "/";

            return withRoot ? remotePath.ToString() + rest : rest;

        }

        /// <summary>
        /// The full form of a local path as the folder rows hold it: no trailing separator, except
        /// on a drive root ("C:\", or "&lt;dir&gt;/V:/" for the drive link under Mono).
        /// </summary>
        public static string NormalizeLocalPath(string path)
        {
            string full = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            return (full.Length == 0 || full.EndsWith(":")) ? full + System.IO.Path.DirectorySeparatorChar : full;
        }

        /// <summary>
        /// True for the root of a drive (see NormalizeLocalPath).
        /// </summary>
        public static bool IsDriveRoot(string path)
        {
            return NormalizeLocalPath(path).EndsWith(":" + System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Get folder path from name and parent folder path.
        /// </summary>
        public static string GetFolderPath(string folderName, string folderPath)
        {
            string path;
            // The root "/" is returned as it is, ignoring the parent path.
            if (folderName == "/")
            {
                path = folderName;
            }
            else
            {

                // Adds a separator only if one is missing: "/a" + "b" gives "/a/b" and "/a/" + "b"
                // also gives "/a/b".
                path = folderPath + (folderPath.EndsWith("/") ? "" : "/") + folderName;
            }
            return path;
        }

    }
}

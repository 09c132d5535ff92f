using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalvaRia.Common
{
    /// <summary>
    /// File, checksum and version helpers shared by the layers.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// SHA-256 of the file's content as lowercase hex, as the vault computes it.
        /// </summary>
        public static string CalculateChecksum(string path)
        {
            using (Stream stream = OpenFile(path))
            using (SHA256 sha256 = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha256.ComputeHash(stream))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Opens a file for reading while other programs may still write or delete it.
        /// </summary>
        public static Stream OpenFile(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>
        /// Deletes the folder's files and subfolders, clearing read-only flags first.
        /// </summary>
        public static void DeleteFolder(DirectoryInfo folder)
        {
            foreach (FileInfo file in folder.GetFiles("*", SearchOption.AllDirectories))
                file.Attributes = FileAttributes.Normal;
            folder.Delete(true);
        }

        public static string URLEncode(string s)
        {
            return Uri.EscapeDataString(s ?? "");
        }

        /// <summary>
        /// True when newVersion is a later version than currentVersion.
        /// </summary>
        public static bool isNewVersion(string currentVersion, string newVersion)
        {
            return new Version(newVersion) > new Version(currentVersion);
        }

        /// <summary>
        /// True when iTunes is registered as a COM server (ProgID iTunes.Application).
        /// </summary>
        public static bool iTunesInstalled
        {
            get
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("iTunes.Application"))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// When the machine last started; MinValue when unknown.
        /// </summary>
        public static DateTime LastReboot
        {
            get
            {
                try
                {
                    return DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue);
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }
        }
    }
}

using System;
using System.IO;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    /// <summary>
    /// Where the program keeps its registry settings, log, database and drive folder. DEBUG builds
    /// use their own names so that they can run beside a production install.
    /// </summary>
    public class PathManager : IFeatureManager, IDisposable
    {
#if DEBUG
        private const string ProductFolder = "SyncDriveDebug";
#else
        private const string ProductFolder = "SyncDrive";
#endif
        private const string CompanyFolder = "JalvaRia";

        public string Title
        {
            get { return "PathManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The key under HKEY_CURRENT_USER that holds the settings.
        /// </summary>
        public static string GetRegistryPath()
        {
            return @"Software\" + CompanyFolder + @"\" + ProductFolder;
        }

        /// <summary>
        /// The program's folder under the user's local application data, ending with a separator;
        /// created when missing.
        /// </summary>
        public static string GetFolderRootPath()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyFolder, ProductFolder);
            Directory.CreateDirectory(root);
            return root + Path.DirectorySeparatorChar;
        }

        public static string GetLogPath()
        {
            return GetFolderRootPath() + ProductFolder + ".log";
        }

        public static string GetDBPath()
        {
            return GetFolderRootPath() + ProductFolder + ".db";
        }

        /// <summary>
        /// The folder the drive letter is mapped onto.
        /// </summary>
        public string GetDrivePath()
        {
            return GetFolderRootPath() + "Drive";
        }
    }
}

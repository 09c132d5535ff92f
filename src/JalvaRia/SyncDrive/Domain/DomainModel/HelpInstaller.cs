/*
 * Copies the PDF files in a given folder to the root of the sync drive and records each one in the
 * database as a synced file. Files already recorded for the sync origin are skipped.
 */
namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    using System.IO;

    using JalvaRia.Common;
    using JalvaRia.SyncDrive.Domain.DataModel;

    public class HelpInstaller
    {
        private ILogging _logging;
        private IDBProvider _db;

        private char _syncDriveLetter;
        private string _folder;

        private const string FILE_EXTENSION = "pdf";

        public HelpInstaller(ILogging logging, IDBProvider db, char syncDriveLetter, string folder)
        {
            _logging = logging;
            _db = db;
            _syncDriveLetter = syncDriveLetter;
            _folder = folder;
            _logging.LogDebug0("Help", "HelpInstaller.HelpInstaller");
        }

        public void Install()
        {
            _logging.LogDebug0("Help", "HelpInstaller.Install");
            DirectoryInfo di = new DirectoryInfo(_folder);
            FileInfo[] files = di.GetFiles("*." + FILE_EXTENSION);
            foreach(FileInfo f in files)
            {
                InstallFile(f);
            }
        }

        private void InstallFile(FileInfo file)
        {
            _logging.LogDebug0("Help", "Calling InstallFile for " + file.FullName);
            // For drive letter S and Guide.pdf this gives S:\Guide.pdf on Windows.
            string remote = _syncDriveLetter + ":" + Path.DirectorySeparatorChar + file.Name;
            if (_db.GetFileLocal(remote, DBConstants.ORIGIN_SYNC) == null)
            {
                // The database row is added before the copy. A file already present at the target
                // is kept, not overwritten.
                _db.AddSyncedFileLocal(remote, file.Length);

                if (!new FileInfo(remote).Exists)
                    File.Copy(file.FullName, remote);
            }
        }
    }
}

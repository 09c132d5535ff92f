using System.IO;
using System.Linq;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using Microsoft.Win32;
using Xunit;

namespace SyncDrive.Tests
{
    [Collection("Program")]
    public class StartTests
    {
        private readonly ProgramFixture _program;

        public StartTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void StartLoadsTheCloudConfigFromTheServiceAndCachesIt()
        {
            Assert.True(_program.Activated);
            Assert.StartsWith(_program.Server.BaseUrl, InfrastructureDirector.PersistenceManager.Configuration.GetVaultUri());
            Assert.NotNull(Registry.GetValue(ProgramFixture.RegistryKey, "backupSchema", null));
        }

        [Fact]
        public void MappingFromALetterBelowGStopsAtA()
        {
            // Drives F down to A in use: entries of those names in the working folder, where the
            // drive links are.
            string[] taken = "ABCDEF".Select(letter => Directory.CreateDirectory(letter + ":").FullName).ToArray();
            try
            {
                Assert.False(new MappedDriveManager(Log.Logging).MapDrive("F", InfrastructureDirector.DiskManager.DriveFolderUnderAppData, "", 0, "SyncDrive"));
            }
            finally
            {
                foreach (string folder in taken)
                    Directory.Delete(folder);
            }
        }

        [Fact]
        public void AfterADriveLetterChangeAFolderAlreadyUnderTheNewLetterStays()
        {
            IDBProvider db = DomainDirector.ProviderManager.DB;
            string folder = Directory.CreateDirectory(Path.Combine(_program.Drive, "letter")).FullName;
            Assert.True(ProgramFixture.WaitFor(() => db.GetFolderByLocalPath(folder, (long)Origin.Sync) != null));

            // The root as a start under the letter U left it.
            FolderEntity root = db.GetFolderByRemotePath("/", (long)Origin.Sync);
            string path = root.LocalPath;
            root.LocalPath = DataModelUtilities.NormalizeLocalPath("U:" + Path.DirectorySeparatorChar);
            db.Update(root, new string[] { "localpath" });
            DomainDirector.MappedDriveManager.UpdateAllFoldersForCurrentDriveLetter();

            Assert.Equal(path, db.GetFolderByRemotePath("/", (long)Origin.Sync).LocalPath);
            Assert.NotNull(db.GetFolderByLocalPath(folder, (long)Origin.Sync));
        }
    }
}

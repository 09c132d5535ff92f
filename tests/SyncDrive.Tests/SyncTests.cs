using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using Xunit;

namespace SyncDrive.Tests
{
    [Collection("Program")]
    public class SyncTests
    {
        private readonly ProgramFixture _program;

        public SyncTests(ProgramFixture program)
        {
            _program = program;
        }

        private bool InVault(string path, byte[] bytes)
        {
            byte[] stored = _program.Remote.Download(path);
            return stored != null && stored.SequenceEqual(bytes);
        }

        [Fact]
        public void FilesAndFoldersPutInTheDriveReachTheVault()
        {
            byte[] small = Encoding.UTF8.GetBytes("hello");
            byte[] large = new byte[3 * 1024 * 1024];
            new System.Random(1).NextBytes(large);
            Directory.CreateDirectory(Path.Combine(_program.Drive, "up"));
            File.WriteAllBytes(Path.Combine(_program.Drive, "up", "small.txt"), small);
            File.WriteAllBytes(Path.Combine(_program.Drive, "up", "large.bin"), large);

            Assert.True(ProgramFixture.WaitFor(() => InVault("/up/small.txt", small)));
            Assert.True(ProgramFixture.WaitFor(() => InVault("/up/large.bin", large)));
        }

        [Fact]
        public void ChangedRenamedAndDeletedFilesFollowInTheVault()
        {
            string file = Path.Combine(_program.Drive, "edit.txt");
            File.WriteAllText(file, "one");
            Assert.True(ProgramFixture.WaitFor(() => InVault("/edit.txt", Encoding.UTF8.GetBytes("one"))));

            File.WriteAllText(file, "two, longer");
            Assert.True(ProgramFixture.WaitFor(() => InVault("/edit.txt", Encoding.UTF8.GetBytes("two, longer"))));

            File.Move(file, Path.Combine(_program.Drive, "renamed.txt"));
            Assert.True(ProgramFixture.WaitFor(() => InVault("/renamed.txt", Encoding.UTF8.GetBytes("two, longer"))
                && _program.Remote.Download("/edit.txt") == null));

            File.Delete(Path.Combine(_program.Drive, "renamed.txt"));
            Assert.True(ProgramFixture.WaitFor(() => _program.Remote.Download("/renamed.txt") == null));
        }

        [Fact]
        public void AFileRenamedAsSoonAsItIsCreatedReachesTheVaultUnderItsNewName()
        {
            // The walk of the drive after the first sync would find the file anyway.
            Assert.True(ProgramFixture.WaitFor(() => DomainDirector.WatchedFoldersCollection.SyncFolder.Completed));
            string file = Path.Combine(_program.Drive, "new.txt"), named = Path.Combine(_program.Drive, "named.txt");
            // The shell's mv renames the file (one Renamed event) before the monitor has recorded it.
            Process.Start("sh", "-c \"echo new > '" + file + "' && mv '" + file + "' '" + named + "'\"").WaitForExit();
            Assert.True(ProgramFixture.WaitFor(() => InVault("/named.txt", Encoding.UTF8.GetBytes("new\n"))));
        }

        [Fact]
        public void AFolderRenameTheVaultRefusesStaysQueued()
        {
            string folder = Path.Combine(_program.Drive, "before"), renamed = Path.Combine(_program.Drive, "after");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "f.txt"), "in the folder");
            Assert.True(ProgramFixture.WaitFor(() => InVault("/before/f.txt", Encoding.UTF8.GetBytes("in the folder"))));

            // While syncing is paused, another client makes a folder of the new name.
            DomainDirector.NetworkAccessManager.TogglePause();
            try
            {
                _program.Remote.Upload("/after", "other.txt", Encoding.UTF8.GetBytes("from another client"));
                Process.Start("mv", "\"" + folder + "\" \"" + renamed + "\"").WaitForExit();
                Thread.Sleep(1000);
            }
            finally
            {
                DomainDirector.NetworkAccessManager.TogglePause();
            }
            // The other client's file comes down in the pass that tried the rename, or a later one.
            Assert.True(ProgramFixture.WaitFor(() => File.Exists(Path.Combine(renamed, "other.txt"))));
            Assert.Equal(DBConstants.SQLDB_OPERATION_RENAME_REMOTE, DomainDirector.ProviderManager.DB.GetFolderByLocalPath(renamed, DBConstants.ORIGIN_SYNC).Operation);
        }

        /// <summary>
        /// Writes a file of 5000 bytes into the drive while the vault has room for 100 more, and
        /// waits until the engine refuses it as out of space.
        /// </summary>
        private bool Refused(string name)
        {
            string refused = null;
            DomainDirector.SyncDriveEngine.OnOutOfSpaceDetected += n => refused = n;
            long quota = _program.ServerOptions.Quota;
            _program.ServerOptions.Quota = DomainDirector.ProviderManager.Vault.GetUsage(ApplicationDirector.AuthManager.UserAuth.lcid, false).total + 100;
            try
            {
                // The engine reads the usage again at most every 10 seconds.
                Thread.Sleep(11000);
                File.WriteAllBytes(Path.Combine(_program.Drive, name), new byte[5000]);
                return ProgramFixture.WaitFor(() => refused == name);
            }
            finally
            {
                _program.ServerOptions.Quota = quota;
                DomainDirector.SyncDriveEngine.CurrentUsage = null;
            }
        }

        [Fact]
        public void AFileLargerThanTheFreeSpaceIsRefusedAsOutOfSpace()
        {
            Assert.True(Refused("toolarge.bin"));
            Assert.Null(_program.Remote.Download("/toolarge.bin"));
        }

        [Fact]
        public void SyncGoesOnAfterARefusedFileIsDeleted()
        {
            Assert.True(Refused("refused.bin"));
            File.Delete(Path.Combine(_program.Drive, "refused.bin"));
            byte[] bytes = Encoding.UTF8.GetBytes("added after the refusal");
            _program.Remote.Upload("/", "after-refusal.txt", bytes);
            string local = Path.Combine(_program.Drive, "after-refusal.txt");
            Assert.True(ProgramFixture.WaitFor(() => File.Exists(local) && File.ReadAllBytes(local).SequenceEqual(bytes)));
        }

        [Fact]
        public void AFileMovedIntoASubFolderMovesInTheVault()
        {
            byte[] bytes = Encoding.UTF8.GetBytes("moved");
            string file = Path.Combine(_program.Drive, "moved.txt");
            Directory.CreateDirectory(Path.Combine(_program.Drive, "into"));
            File.WriteAllBytes(file, bytes);
            Assert.True(ProgramFixture.WaitFor(() => InVault("/moved.txt", bytes)));

            // mv renames (one Renamed event); File.Move under Mono arrives as Created and Deleted.
            Process.Start("mv", "\"" + file + "\" \"" + Path.Combine(_program.Drive, "into") + "\"").WaitForExit();
            Assert.True(ProgramFixture.WaitFor(() => InVault("/into/moved.txt", bytes) && _program.Remote.Download("/moved.txt") == null));
            Thread.Sleep(3000);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ChangesAfterAJobAppliedTwiceAreCommitted()
        {
            IDBProvider db = DomainDirector.ProviderManager.DB;
            byte[] bytes = Encoding.UTF8.GetBytes("applied");
            string file = Path.Combine(_program.Drive, "applied.txt");
            File.WriteAllBytes(file, bytes);
            Assert.True(ProgramFixture.WaitFor(() => InVault("/applied.txt", bytes)));
            // The file is synced and has no pending upload left, so there is nothing to apply.
            Assert.False(db.ApplyPendingUpload(db.GetFileLocal(file, DBConstants.ORIGIN_SYNC).RowId));

            File.WriteAllBytes(Path.Combine(_program.Drive, "after-apply.txt"), bytes);
            Assert.True(ProgramFixture.WaitFor(() => InVault("/after-apply.txt", bytes)));
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + DomainDirector.ProviderManager.DBName))
            {
                connection.Open();
                SQLiteCommand count = new SQLiteCommand("SELECT COUNT(*) FROM file WHERE local = 'after-apply.txt'", connection);
                Assert.Equal(1L, count.ExecuteScalar());
            }
        }

        [Fact]
        public void FilesChangedInTheVaultComeDownAndDeletedOnesGo()
        {
            byte[] bytes = Encoding.UTF8.GetBytes("from another client");
            _program.Remote.Upload("/", "remote.txt", bytes);
            string local = Path.Combine(_program.Drive, "remote.txt");
            Assert.True(ProgramFixture.WaitFor(() => File.Exists(local) && File.ReadAllBytes(local).SequenceEqual(bytes)));

            _program.Remote.Delete("/remote.txt");
            Assert.True(ProgramFixture.WaitFor(() => !File.Exists(local)));
        }

        [Fact]
        public void AnEarlierVersionOfAFileDownloadsAsItWas()
        {
            byte[] first = Encoding.UTF8.GetBytes("first version");
            _program.Remote.Upload("/", "versions.txt", first);
            _program.Remote.Upload("/", "versions.txt", Encoding.UTF8.GetBytes("second version"));
            MemoryStream downloaded = new MemoryStream();
            using (Stream content = DomainDirector.ProviderManager.Vault.DownloadFile(ApplicationDirector.AuthManager.UserAuth.lcid, "SyncDrive", "/", "versions.txt", RemoteClient.Checksum(first), false))
            {
                content.CopyTo(downloaded);
            }
            Assert.Equal(first, downloaded.ToArray());
        }
    }
}

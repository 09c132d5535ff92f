using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.DomainModel.Backup;
using Xunit;

namespace SyncDrive.Tests
{
    [Collection("Program")]
    public class BackupTests : IObserver<IFeatureEvent>
    {
        private readonly ProgramFixture _program;
        private readonly RemoteClient _remote;
        private readonly List<IFeatureEvent> _events = new List<IFeatureEvent>();

        public BackupTests(ProgramFixture program)
        {
            _program = program;
            // A session of its own (an earlier test may have signed out), and the cloud's usage as
            // the service reports it now (an earlier test may have left a lowered quota in it).
            _remote = new RemoteClient(program.Server.BaseUrl, "alice", "secret");
            DomainDirector.MinifilterCommsManager.Usage = DomainDirector.ProviderManager.Vault.GetUsage(ApplicationDirector.AuthManager.UserAuth.lcid, false);
        }

        private static IDBProvider Db
        {
            get { return DomainDirector.ProviderManager.DB; }
        }

        /// <summary>
        /// A new folder outside the drive holding the given files (name, text).
        /// </summary>
        private static string Folder(string name, params string[] files)
        {
            string path = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "backup", name)).FullName;
            for (int i = 0; i + 1 < files.Length; i += 2)
                File.WriteAllText(Path.Combine(path, files[i]), files[i + 1]);
            return path;
        }

        /// <summary>
        /// The file's text in the machine's backup repository, or null while it is not there.
        /// </summary>
        private string Backup(string folder, string name)
        {
            byte[] bytes = _remote.Download(folder + "/" + name, Environment.MachineName);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        [Fact]
        public void FolderAddedThroughBackupManagerIsUploadedUntilRemoved()
        {
            string folder = Folder("Docs", "a.txt", "first file");

            DomainDirector.BackupManager.AddTodo(folder, TodoOperation.ADD_DELETED_FLAG_ON_WATCHER);
            Assert.True(ProgramFixture.WaitFor(() => Backup(folder, "a.txt") == "first file"));
            File.WriteAllText(Path.Combine(folder, "b.txt"), "added later");
            Assert.True(ProgramFixture.WaitFor(() => Backup(folder, "b.txt") == "added later"));

            DomainDirector.BackupManager.AddTodo(folder, TodoOperation.REMOVE_DELETED_FLAG_ON_WATCHER);
            Assert.True(ProgramFixture.WaitFor(() => Db.GetWatcher(folder) == null && Db.GetFolderByLocalPath(folder, DBConstants.ORIGIN_BACKUP) == null));
            // The folder's monitor stops just after its rows go.
            Thread.Sleep(1000);
            File.WriteAllText(Path.Combine(folder, "c.txt"), "not watched");
            Thread.Sleep(2000);
            Assert.Null(Db.GetFileLocal(Path.Combine(folder, "c.txt"), DBConstants.ORIGIN_BACKUP));
            Assert.Null(Backup(folder, "c.txt"));
        }

        [Fact]
        public void AFolderBesideABackedUpOneIsLeftOutThoughItsNameBeginsTheSame()
        {
            string folder = Folder("Reports", "r.txt", "report"), sibling = Folder("Reports2");
            DomainDirector.BackupManager.AddTodo(folder, TodoOperation.ADD_DELETED_FLAG_ON_WATCHER);
            Assert.True(ProgramFixture.WaitFor(() => Backup(folder, "r.txt") == "report"));

            // A folder holding a file is moved into the folder beside the backed-up one.
            string made = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "made")).FullName, beside = Path.Combine(sibling, "sub");
            File.WriteAllText(Path.Combine(made, "s.txt"), "not backed up");
            Directory.Move(made, beside);
            // Time for a walk of the moved folder, were it taken for part of the backup.
            Thread.Sleep(1000);
            File.WriteAllText(Path.Combine(folder, "later.txt"), "backed up");
            Assert.True(ProgramFixture.WaitFor(() => Backup(folder, "later.txt") == "backed up"));
            Thread.Sleep(2000);
            Assert.Null(Backup(beside, "s.txt"));
        }

        [Fact]
        public void AFileTheCloudStillAssemblesStaysPendingUntilItsJobIsDone()
        {
            string folder = Folder("Large"), large = Path.Combine(folder, "large.bin");
            // Over 10 MB, so it goes up in two chunks, which the cloud assembles as a job.
            File.WriteAllBytes(large, new byte[11 * 1024 * 1024]);
            // Syncing paused, the backup pass runs here alone, and no later pass follows the job up.
            DomainDirector.NetworkAccessManager.TogglePause();
            try
            {
                DomainDirector.BackupManager.AddTodo(folder, TodoOperation.ADD_DELETED_FLAG_ON_WATCHER);
                Assert.True(ProgramFixture.WaitFor(() => Status(large) == DBConstants.SQLDB_STATUS_PENDING));
                UserAuth auth = DomainDirector.ProviderManager.UserAuth;
                new BackupVaultEngine(DomainDirector.ProviderManager.Vault, new MiniFilterUsageCallback(), DomainDirector.WatchedFoldersCollection.BackupRepository.name, ref auth, Db, Log.Logging).Go();
                Assert.Equal(DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY, Status(large));
            }
            finally
            {
                DomainDirector.NetworkAccessManager.TogglePause();
            }
            Assert.True(ProgramFixture.WaitFor(() => Status(large) == DBConstants.SQLDB_STATUS_SYNCED));
        }

        private static long Status(string file)
        {
            FileEntity entity = Db.GetFileLocal(file, DBConstants.ORIGIN_BACKUP);
            return entity == null ? DBConstants.SQLDB_STATUS_NONE : entity.Status;
        }

        [Fact]
        public void BackupPipeAddsQueriesAndRemovesAFolder()
        {
            string folder = Folder("Pictures", "p.txt", "picture");

            Assert.Null(PipeClient.Program.Send(DomainConstants.BackupPipe, 1, folder, 1000));
            Assert.True(ProgramFixture.WaitFor(() => Backup(folder, "p.txt") == "picture"));
            Assert.Equal("{\"CommandId\":4,\"Payload\":\"TRUE\"}", PipeClient.Program.Send(DomainConstants.BackupPipe, 3, folder, 3000));

            PipeClient.Program.Send(DomainConstants.BackupPipe, 2, folder, 1000);
            Assert.True(ProgramFixture.WaitFor(() => Db.GetWatcher(folder) == null));
            Assert.Equal("{\"CommandId\":4,\"Payload\":\"FALSE\"}", PipeClient.Program.Send(DomainConstants.BackupPipe, 3, folder, 3000));
        }

        [Fact]
        public void BackupPipeAnswersAfterAMalformedMessageAndAFailedRequest()
        {
            // An exception left unhandled on a pool thread ends the program, but not the test host:
            // the failed request must be caught and logged.
            Assert.Null(PipeClient.Program.Send(DomainConstants.BackupPipe, 1, "", 1000));
            Assert.True(ProgramFixture.WaitFor(() =>
            {
                using (StreamReader log = new StreamReader(new FileStream(PathManager.GetLogPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return log.ReadToEnd().Contains("BackupEngine.ProcessMessage");
            }));
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", DomainConstants.BackupPipe, PipeDirection.InOut))
            {
                client.Connect(1000);
                byte[] malformed = Encoding.Unicode.GetBytes("not json");
                client.Write(malformed, 0, malformed.Length);
            }
            Assert.Equal("{\"CommandId\":4,\"Payload\":\"FALSE\"}", PipeClient.Program.Send(DomainConstants.BackupPipe, 3, "", 3000));
        }

        [Fact]
        public void ExplorerPipeBacksUpAndIgnoresUnknownCommands()
        {
            string folder = Folder("Music", "m.txt", "music");
            PipeClient.Program.Send(OSPipeFactory.PipeName, 1, folder, 1000);
            Assert.True(ProgramFixture.WaitFor(() => Backup(folder, "m.txt") == "music"));

            Assert.Null(PipeClient.Program.Send(OSPipeFactory.PipeName, 99, "", 1000));
        }

        [Fact]
        public void ExplorerPipeAnswersAfterAFailedRequest()
        {
            Assert.Null(PipeClient.Program.Send(OSPipeFactory.PipeName, 1, "", 1000));
            Assert.Equal("{\"CommandId\":7,\"Payload\":\"NONE\"}", PipeClient.Program.Send(OSPipeFactory.PipeName, 6, "", 3000));
        }

        [Fact]
        public void FolderLargerThanTheCloudsFreeSpaceIsNotBackedUp()
        {
            string folder = Folder("Videos");
            string sparse = Path.Combine(folder, "v.bin");
            using (FileStream file = File.Create(sparse))
                file.SetLength(_program.ServerOptions.Quota + 1);

            using (Exec.Subscribe(this))
            {
                DomainDirector.BackupManager.AddTodo(folder, TodoOperation.ADD_DELETED_FLAG_ON_WATCHER);
                Assert.True(ProgramFixture.WaitFor(() => { lock (_events) return _events.Exists(e => e is BackupOfTooLargeFolderDisallowedFeatureEvent); }));
            }
            Assert.Null(Db.GetWatcher(folder));
            File.Delete(sparse);
        }

        public void OnNext(IFeatureEvent value)
        {
            lock (_events)
                _events.Add(value);
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}

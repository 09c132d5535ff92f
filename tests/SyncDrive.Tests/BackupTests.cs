using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CloudService;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using System.Xml.Linq;
using Xunit;

// The domain managers are process-wide singletons (DomainDirector), so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncDrive.Tests
{
    /// <summary>
    /// Signs alice in to an in-process stand-in service (1 MB quota) and activates the managers
    /// the backup and the Explorer pipe run through, as Exec.Activate does.
    /// </summary>
    public class BackupFixture : IDisposable, IObserver<IFeatureEvent>
    {
        public readonly string Root = Path.Combine(TestEnvironment.Root, "backup");
        public readonly CloudServer Server;
        public readonly IVaultProvider Vault;
        public readonly UserAuth User;
        public readonly IDBProvider Db;
        public readonly List<IFeatureEvent> Events = new List<IFeatureEvent>();

        public BackupFixture()
        {
            Directory.CreateDirectory(Root);
            RegistryProvider.SyncDriveRootKey = @"Software\JalvaRia\BackupTest";
            Log.Logging = new DefaultLogging(Path.Combine(Root, "backup-test.log"));
            CloudServerOptions options = new CloudServerOptions { StoreDirectory = Path.Combine(Root, "cloud"), Quota = 1024 * 1024, Log = TextWriter.Null };
            options.Users.Add(new KeyValuePair<string, string>("alice", "secret"));
            Server = new CloudServer(options);
            Server.Start();

            RegistryProvider registry = new RegistryProvider();
            SNCConfig snc = new SNCConfig(registry.SNCConfigClient);
            XDocument carriers = XDocument.Load(Server.BaseUrl + "snc-conf/carriers.xml");
            XDocument config = XDocument.Load(Server.BaseUrl + "snc-conf/config.xml");
            snc.LoadCarrierDetails(ref carriers, "ie");
            snc.LoadConfigDetails(ref config);
            IConfiguration configuration = new Configuration(snc);
            configuration.SetTimeout(registry.DefaultServerTimeout);
            Auth auth = new Auth(configuration, WireStatistics.Instance);
            User = auth.AuthenticateUser("alice", "secret");
            Vault = new Vault(configuration, Path.GetTempPath(), auth.Cookie, null, Log.Logging, WireStatistics.Instance);

            string dbPath = Path.Combine(Root, "backup.db");
            Db = new DBAccess(dbPath, Log.Logging);
            DomainDirector.ProviderManager.Activate(registry, dbPath, new DBQueueProvider(), Db);
            DomainDirector.ProviderManager.Vault = Vault;
            DomainDirector.ProviderManager.UserAuth = User;
            DomainDirector.MinifilterCommsManager.Usage = Vault.GetUserProfile(User.lcid).usage;
            WatchedFoldersCollection folders = DomainDirector.WatchedFoldersCollection;
            folders.AddRepositories(null, DomainConstants.VDRIVE_REPO_NAME);
            DomainDirector.MappedDriveManager.DriveLetter = 'X';
            DomainDirector.MappedDriveManager.Activate(Directory.CreateDirectory(Path.Combine(Root, "drive")).FullName);
            folders.CreateSyncDriveWatchedFolder();
            DomainDirector.NetworkAccessManager.IsInitialized = true;
            DomainDirector.SyncDriveEngine.Activate(null, 1, Db, Vault, DomainDirector.ProviderManager.RegistryHandler, User, 0);

            DomainDirector.BackupManager.Initialize(null, this);
            DomainDirector.BackupManager.Activate(Db, folders.HandleWatcherAddedEvent, folders.HandleWatcherRemovedEvent, folders.HandleWatcherListChangedEvent, DomainDirector.ProviderManager.Queue);
            DomainDirector.ExplorerCommsManager.Initialize(null, null);
            DomainDirector.ExplorerCommsManager.Activate(1, new OSPipeFactory());
        }

        /// <summary>
        /// A new folder under the test root holding the given files (name, text).
        /// </summary>
        public string Folder(string name, params string[] files)
        {
            string path = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
            for (int i = 0; i + 1 < files.Length; i += 2)
                File.WriteAllText(Path.Combine(path, files[i]), files[i + 1]);
            return path;
        }

        /// <summary>
        /// The file's bytes in the machine's backup repository, or null while it is not there.
        /// </summary>
        public string Backup(string folder, string name)
        {
            try
            {
                using (StreamReader reader = new StreamReader(Vault.DownloadFile(User.lcid, Environment.MachineName, DataModelUtilities.GenerateRemotePathOptionallyWithRoot(folder, true), name, null, true)))
                    return reader.ReadToEnd();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public void OnNext(IFeatureEvent value)
        {
            lock (Events)
                Events.Add(value);
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        public void Dispose()
        {
            DomainDirector.ExplorerCommsManager.Dispose();
            DomainDirector.BackupManager.Dispose();
            DomainDirector.WatchedFoldersCollection.StopWatchingFolders();
            DomainDirector.SyncDriveEngine.Dispose();
            Server.Stop();
        }
    }

    public class BackupTests : IClassFixture<BackupFixture>
    {
        private readonly BackupFixture _f;

        public BackupTests(BackupFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void FolderAddedThroughBackupManagerIsUploadedUntilRemoved()
        {
            string folder = _f.Folder("Docs", "a.txt", "first file");

            DomainDirector.BackupManager.AddTodo(folder, TodoOperation.ADD_DELETED_FLAG_ON_WATCHER);
            BackupFixture.WaitFor(() => _f.Backup(folder, "a.txt") == "first file");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "added later");
            BackupFixture.WaitFor(() => _f.Backup(folder, "b.txt") == "added later");

            DomainDirector.BackupManager.AddTodo(folder, TodoOperation.REMOVE_DELETED_FLAG_ON_WATCHER);
            BackupFixture.WaitFor(() => _f.Db.GetWatcher(folder) == null && _f.Db.GetFolderByLocalPath(folder, DBConstants.ORIGIN_BACKUP) == null);
            File.WriteAllText(Path.Combine(folder, "c.txt"), "not watched");
            Thread.Sleep(2000);
            Assert.Null(_f.Db.GetFileLocal(Path.Combine(folder, "c.txt"), DBConstants.ORIGIN_BACKUP));
            Assert.Null(_f.Backup(folder, "c.txt"));
        }

        [Fact]
        public void BackupPipeAddsQueriesAndRemovesAFolder()
        {
            string folder = _f.Folder("Pictures", "p.txt", "picture");

            Assert.Null(PipeClient.Program.Send(DomainConstants.BackupPipe, 1, folder, 1000));
            BackupFixture.WaitFor(() => _f.Backup(folder, "p.txt") == "picture");
            Assert.Equal("{\"CommandId\":4,\"Payload\":\"TRUE\"}", PipeClient.Program.Send(DomainConstants.BackupPipe, 3, folder, 3000));

            PipeClient.Program.Send(DomainConstants.BackupPipe, 2, folder, 1000);
            BackupFixture.WaitFor(() => _f.Db.GetWatcher(folder) == null);
            Assert.Equal("{\"CommandId\":4,\"Payload\":\"FALSE\"}", PipeClient.Program.Send(DomainConstants.BackupPipe, 3, folder, 3000));
        }

        [Fact]
        public void ExplorerPipeAnswersStatusBacksUpAndRejectsUnknownCommands()
        {
            string synced = Path.Combine(_f.Root, "drive-link", "X:", "hello.txt");
            // A row with no operation, which the engine leaves as it is.
            long status = _f.Db.AddFileLocal(synced, 5, 0, DBConstants.ORIGIN_SYNC).Status;
            Assert.Equal("{\"CommandId\":11,\"Payload\":\"" + status + "\"}", PipeClient.Program.Send(OSPipeFactory.PipeName, 10, synced, 3000));

            string folder = _f.Folder("Music", "m.txt", "music");
            PipeClient.Program.Send(OSPipeFactory.PipeName, 1, folder, 1000);
            BackupFixture.WaitFor(() => _f.Backup(folder, "m.txt") == "music");

            Assert.Equal("{\"CommandId\":0,\"Payload\":\"No command handler available for message Id :99\"}", PipeClient.Program.Send(OSPipeFactory.PipeName, 99, "", 3000));
        }

        [Fact]
        public void FolderLargerThanTheCloudsFreeSpaceIsNotBackedUp()
        {
            string folder = _f.Folder("Videos");
            File.WriteAllBytes(Path.Combine(folder, "v.bin"), new byte[2 * 1024 * 1024]);

            DomainDirector.BackupManager.AddTodo(folder, TodoOperation.ADD_DELETED_FLAG_ON_WATCHER);
            BackupFixture.WaitFor(() => _f.Db.GetTodo().Count == 0);
            BackupOfTooLargeFolderDisallowedFeatureEvent tooLarge;
            lock (_f.Events)
                tooLarge = (BackupOfTooLargeFolderDisallowedFeatureEvent)_f.Events.Find(e => e is BackupOfTooLargeFolderDisallowedFeatureEvent);
            Assert.Equal(2 * 1024 * 1024, tooLarge.DirectorySize);
            Assert.Null(_f.Db.GetWatcher(folder));
        }
    }
}

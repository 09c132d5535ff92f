using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using CloudService;
using Domain.DataModel.Media;
using Infrastructure.RESTModel.DV;
using JalvaRia.Common;
using JalvaRia.Common.Media;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.DomainModel.Media;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using UX.InteractionModel.Desktop;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// Music upload: the iTunes library (the stand-in reads a music folder) chosen in the wizard's
    /// model, discovered into the database and uploaded to the stand-in service in this process.
    /// </summary>
    public class MusicTests : IDisposable, IMediaDiscoveryProgress, IMediaCloudProgress
    {
        private readonly string _root = Path.Combine(TestEnvironment.Root, "music-" + Guid.NewGuid().ToString("N"));
        private readonly CloudServer _server;
        private readonly DBAccess _db;
        private readonly UserAuth _user;
        private readonly Vault _vault;
        private readonly VaultExtensions _extensions;
        private readonly Repository _repository;

        public MusicTests()
        {
            TestEnvironment.Init();
            Directory.CreateDirectory(_root);
            Log.Logging = new DefaultLogging(Path.Combine(_root, "music.log"));
            RegistryProvider.SyncDriveRootKey = @"Software\JalvaRia\MusicTest";
            CloudServerOptions options = new CloudServerOptions { StoreDirectory = Path.Combine(_root, "store"), Log = TextWriter.Null };
            options.Users.Add(new KeyValuePair<string, string>("alice", "secret"));
            _server = new CloudServer(options);
            _server.Start();

            SNCConfig config = new SNCConfig("SyncDrive");
            XDocument carriers = XDocument.Load(_server.BaseUrl + "snc-conf/carriers.xml");
            XDocument details = XDocument.Load(_server.BaseUrl + "snc-conf/config.xml");
            config.LoadCarrierDetails(ref carriers, "ie");
            config.LoadConfigDetails(ref details);
            InfrastructureDirector.PersistenceManager.LoadConfig(config);
            IConfiguration configuration = InfrastructureDirector.PersistenceManager.Configuration;
            Auth auth = new Auth(configuration, WireStatistics.Instance);
            _user = auth.AuthenticateUser("alice", "secret");
            _vault = new Vault(configuration, _root, auth.Cookie, null, Log.Logging, WireStatistics.Instance);
            _vault.GetUserProfile(_user.lcid);
            _extensions = new VaultExtensions(configuration, auth.Cookie, null, Log.Logging, WireStatistics.Instance);
            _repository = _vault.CreateRepository(_user.lcid, "machine");
            _db = new DBAccess(Path.Combine(_root, "music.db"), Log.Logging);
            _db.Create();
        }

        public bool Cancel { get; set; }

        public int TrackLimit { get; set; } = -1;

        public void PlaylistCreated(IPlaylist playlist)
        {
        }

        public void Dispose()
        {
            _db.Dispose();
            _server.Dispose();
        }

        [Fact]
        public void ChosenAlbumReachesTheDatabaseAndTheCloudWithItsPlaylist()
        {
            string folder = MusicFolder();
            Environment.SetEnvironmentVariable("SYNCDRIVE_MUSIC_FOLDER", folder);
            iTunesWizard wizard = new iTunesWizard { Artists = new Dictionary<string, iTunesWizard.Artist>() };
            ManualResetEvent ready = new ManualResetEvent(false);
            wizard.OnStage += (stage, data) => { if (stage == iTunesWizard.Stage.Ready) ready.Set(); };
            wizard.LoadITunes();
            Assert.True(ready.WaitOne(10000));
            wizard.Artists["Artist A"].Albums.Single(a => a.Name == "Album 1").SelectionState = CheckState.Checked;
            wizard.Tally();
            Assert.Equal(2, wizard.TrackCount);
            Assert.Equal(3000UL, wizard.RequiredSize);

            MusicDBHelper helper = new MusicDBHelper(_db, Log.Logging);
            IMediaDiscoveryProgress progress = this;
            for (int run = 0; run < 2; run++)
            {
                MediaDiscoveryEngine discovery = new MediaDiscoveryEngine(helper, Log.Logging, new IMediaDiscovery[] { new iTunesMediaDiscovery(wizard.Artists) });
                discovery.Discover(ref progress);
                discovery.WriteContent();
            }
            Assert.Equal(new[] { "one", "two" }, _db.GetTracks().Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(2, helper.GetPlaylist(iTunesMediaDiscovery.Source, iTunesMediaDiscovery.Library).Tracks.Count);

            new MediaCloud(_vault, _extensions, _user, helper, _repository.name, Log.Logging).Go(this);

            long uploaded, total, uploadedBytes, totalBytes;
            _db.GetMusicFiles(out uploaded, out total, out uploadedBytes, out totalBytes);
            Assert.Equal(2, uploaded);
            Assert.Equal(3000, uploadedBytes);
            Assert.Equal(3, Cloud(folder + "/Artist A/Album 1").Count(f => f != null));
            Assert.Equal("Library", _server.Store.FindAccountByName("alice").Playlists.Single().Name);
            Assert.NotEqual("", helper.GetPlaylist(iTunesMediaDiscovery.Source, iTunesMediaDiscovery.Library).uid);
        }

        [Fact]
        public void MediaCloudUploadsNoMoreTracksThanTheLimit()
        {
            MusicDBHelper helper = new MusicDBHelper(_db, Log.Logging);
            foreach (string file in Directory.GetFiles(MusicFolder(), "*.mp3", SearchOption.AllDirectories))
                helper.AddTrack("test", file, Path.GetFileName(file), "", "", new FileInfo(file), true);
            TrackLimit = 1;

            new MediaCloud(_vault, _extensions, _user, helper, _repository.name, Log.Logging).Go(this);

            Assert.Equal(1, _db.GetFileCount(DBConstants.SQLDB_STATUS_SYNCED, DBConstants.ORIGIN_MEDIA_MUSIC));
        }

        [Fact]
        public void MediaVaultEngineEndsTheBatchOnceTheLimitIsPassed()
        {
            string folder = MusicFolder();
            foreach (string file in Directory.GetFiles(folder, "*.mp3", SearchOption.AllDirectories))
                _db.AddFileLocal(file, new FileInfo(file).Length, DBConstants.SQLDB_OPERATION_UPLOAD, DBConstants.ORIGIN_MEDIA_MUSIC);
            File.Delete(Path.Combine(folder, "Artist B", "Album 2", "three.mp3"));
            MediaVaultEngine engine = new MediaVaultEngine(_db, _vault, _user, _repository, 2500, Log.Logging);

            engine.Go();
            Assert.Equal(2, _db.GetFileCount(DBConstants.SQLDB_STATUS_SYNCED, DBConstants.ORIGIN_MEDIA_MUSIC));

            engine.Go();
            Assert.Equal(2, _db.GetFileCount(DBConstants.SQLDB_STATUS_SYNCED, DBConstants.ORIGIN_MEDIA_MUSIC));
            Assert.Equal(1, _db.GetFileCount(DBConstants.SQLDB_STATUS_PENDING, DBConstants.ORIGIN_MEDIA_MUSIC));
        }

        /// <summary>
        /// Artist A/Album 1 holds one.mp3 (1000 bytes) and two.mp3 (2000), Artist B/Album 2
        /// three.mp3 (4000).
        /// </summary>
        private string MusicFolder()
        {
            string folder = Path.Combine(_root, "Music");
            Write(Path.Combine(folder, "Artist A", "Album 1", "one.mp3"), 1000);
            Write(Path.Combine(folder, "Artist A", "Album 1", "two.mp3"), 2000);
            Write(Path.Combine(folder, "Artist B", "Album 2", "three.mp3"), 4000);
            return folder;
        }

        private static void Write(string path, int length)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Enumerable.Repeat((byte)length, length).ToArray());
        }

        /// <summary>
        /// The folder of the machine's repository and its files one.mp3, two.mp3, three.mp3 (null
        /// where missing).
        /// </summary>
        private Node[] Cloud(string path)
        {
            lock (_server.Store)
            {
                Repo repo = _server.Store.FindRepo(_server.Store.FindAccountByName("alice"), _repository.name);
                return new[] { _server.Store.Find(repo, path), _server.Store.Find(repo, path + "/one.mp3"),
                    _server.Store.Find(repo, path + "/two.mp3"), _server.Store.Find(repo, path + "/three.mp3") };
            }
        }
    }
}

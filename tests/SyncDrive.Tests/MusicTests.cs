using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CloudService;
using Domain.DataModel.Media;
using JalvaRia.Common;
using JalvaRia.Common.Media;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.DomainModel.Media;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using Microsoft.Win32;
using UX.InteractionModel.Desktop;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// Music upload in the signed-in program: the iTunes library (the stand-in reads a music
    /// folder) chosen in the wizard's model, discovered into the program's database and uploaded
    /// to the machine's repository, as iTunesManager and the engine's music pass do it.
    /// </summary>
    [Collection("Program")]
    public class MusicTests : IMediaDiscoveryProgress, IMediaCloudProgress
    {
        private readonly ProgramFixture _program;
        private readonly IDBProvider _db = DomainDirector.ProviderManager.DB;
        private readonly MusicDBHelper _helper = new MusicDBHelper(DomainDirector.ProviderManager.DB, Log.Logging);

        public MusicTests(ProgramFixture program)
        {
            _program = program;
            TrackLimit = -1;
        }

        public bool Cancel { get; set; }

        public int TrackLimit { get; set; }

        public void PlaylistCreated(IPlaylist playlist)
        {
        }

        [Fact]
        public void TheWizardIsOfferedOnceTheSignInAtStartHasConnectedTheVault()
        {
            Assert.True(_program.VaultAtConnected[0]);
            Registry.ClassesRoot.CreateSubKey("iTunes.Application").Close();
            try
            {
                JalvaRia.SyncDrive.UX.InteractionModel.Desktop.Program.OnConnectionRestored();
                Application.OpenForms.OfType<iTunesManager>().Single().Close();
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKey("iTunes.Application");
                InfrastructureDirector.PersistenceManager.Registry.iTunesRan = false;
            }
        }

        [Fact]
        public void ChosenAlbumReachesTheDatabaseAndTheCloudWithItsPlaylist()
        {
            string folder = MusicFolder("wizard");
            Environment.SetEnvironmentVariable("SYNCDRIVE_MUSIC_FOLDER", folder);
            iTunesWizard wizard = new iTunesWizard();
            ManualResetEvent ready = new ManualResetEvent(false);
            wizard.OnStage += (stage, data) => { if (stage == iTunesWizard.Stage.Ready) ready.Set(); };
            wizard.LoadITunes();
            Assert.True(ready.WaitOne(10000));
            wizard.Artists["Artist A"].Albums.Single(a => a.Name == "Album 1").SelectionState = CheckState.Checked;
            wizard.Tally();
            Assert.Equal(2, wizard.TrackCount);
            Assert.Equal(3000UL, wizard.RequiredSize);

            // As iTunesManager does, so that the engine's music pass does not upload them meanwhile.
            lock (SyncDriveEngine.MediaUploadLock)
            {
                IMediaDiscoveryProgress progress = this;
                for (int run = 0; run < 2; run++)
                {
                    MediaDiscoveryEngine discovery = new MediaDiscoveryEngine(_helper, Log.Logging, new IMediaDiscovery[] { new iTunesMediaDiscovery(wizard.Artists) });
                    discovery.Discover(ref progress);
                    discovery.WriteContent();
                }
                IPlaylist library = _helper.GetPlaylist(iTunesMediaDiscovery.Source, iTunesMediaDiscovery.Library);
                Assert.Equal(new[] { "one", "two" }, library.Tracks.Where(t => t.SourceId.StartsWith(folder)).Select(t => t.Name).OrderBy(n => n));

                Cloud().Go(this);

                Assert.Equal(new long[] { 3, 3, -1 }, Statuses(folder));
            }
            Assert.NotNull(Stored(folder + "/Artist A/Album 1/one.mp3"));
            Assert.Null(Stored(folder + "/Artist B/Album 2/three.mp3"));
            Assert.Equal("Library", _program.Server.Store.FindAccountByName("alice").Playlists.Single().Name);
            Assert.NotEqual("", _helper.GetPlaylist(iTunesMediaDiscovery.Source, iTunesMediaDiscovery.Library).uid);
        }

        [Fact]
        public void AnAlbumListedCheckedChangesOnlyThatAlbum()
        {
            string folder = MusicFolder("albums");
            Write(Path.Combine(folder, "Artist A", "Album 3", "four.mp3"), 500);
            using (Form form = new Form())
            {
                iTunesWizard wizard = ShownWizard(form, folder);
                iTunesWizard.Artist artist = wizard.Artists["Artist A"];
                artist.Albums[1].SelectionState = CheckState.Checked;

                // Selecting the artist lists its albums, the second one checked.
                List(wizard, "lstArtist").SelectedItem = "Artist A";
                Application.DoEvents();
                wizard.Tally();

                Assert.Equal(CheckState.Unchecked, artist.Albums[0].SelectionState);
                Assert.Equal(artist.Albums[1].Tracks.Count, wizard.TrackCount);
            }
        }

        [Fact]
        public void TheWholeLibraryCheckedBeforeAnArtistIsSelectedIsTallied()
        {
            using (Form form = new Form())
            {
                iTunesWizard wizard = ShownWizard(form, MusicFolder("all"));
                long tracks = -1;
                wizard.OnSize += (size, count) => tracks = count;

                wizard.PrevailingState = CheckState.Checked;

                Assert.True(Tray.WaitFor(() => tracks == 3));
            }
        }

        [Fact]
        public void ALoadThatFailsOnATrackStillEndsReady()
        {
            string folder = MusicFolder("failing");
            using (Form form = new Form())
            {
                // A track's file is deleted once the library is listed: reading its size fails.
                ShownWizard(form, folder, (stage, data) =>
                {
                    if (stage == iTunesWizard.Stage.Loading)
                        File.Delete(Path.Combine(folder, "Artist B", "Album 2", "three.mp3"));
                });
            }
        }

        [Fact]
        public void TheListsIgnoreTheUserWhileTheLibraryLoadsAgain()
        {
            using (Form form = new Form())
            {
                iTunesWizard wizard = ShownWizard(form, MusicFolder("reload"));
                ManualResetEvent listed = new ManualResetEvent(false);
                ManualResetEvent picked = new ManualResetEvent(false);
                bool ready = false;
                wizard.OnArtist += artist => { listed.Set(); picked.WaitOne(10000); };
                wizard.OnStage += (stage, data) => ready |= stage == iTunesWizard.Stage.Ready;
                wizard.LoadITunes();
                Assert.True(listed.WaitOne(10000));
                // The user picks the first artist listed before the load has read its albums.
                Assert.True(Tray.WaitFor(() => List(wizard, "lstArtist").Items.Count > 0));
                List(wizard, "lstArtist").SelectedIndex = 0;
                picked.Set();
                Assert.True(Tray.WaitFor(() => ready));
            }
        }

        [Fact]
        public void MediaCloudUploadsNoMoreTracksThanTheLimit()
        {
            // As iTunesManager does, so that the engine's music pass does not upload them meanwhile.
            lock (SyncDriveEngine.MediaUploadLock)
            {
                string folder = MusicFolder("tracklimit");
                foreach (string file in Directory.GetFiles(folder, "*.mp3", SearchOption.AllDirectories).OrderBy(f => f))
                    _helper.AddTrack("test", file, Path.GetFileName(file), "", "", new FileInfo(file), true);

                TrackLimit = 1;
                Cloud().Go(this);
                Assert.Equal(1, Statuses(folder).Count(s => s == DBConstants.SQLDB_STATUS_SYNCED));

                TrackLimit = -1;
                Cloud().Go(this);
                Assert.Equal(3, Statuses(folder).Count(s => s == DBConstants.SQLDB_STATUS_SYNCED));
            }
        }

        [Fact]
        public void MediaVaultEngineEndsTheBatchOnceTheLimitIsPassedAndKeepsFailuresPending()
        {
            // As iTunesManager does, so that the engine's music pass does not upload them meanwhile.
            lock (SyncDriveEngine.MediaUploadLock)
            {
                string folder = MusicFolder("batch");
                foreach (string file in Directory.GetFiles(folder, "*.mp3", SearchOption.AllDirectories).OrderBy(f => f))
                    _db.AddFileLocal(file, new FileInfo(file).Length, DBConstants.SQLDB_OPERATION_UPLOAD, DBConstants.ORIGIN_MEDIA_MUSIC);
                File.Delete(Path.Combine(folder, "Artist B", "Album 2", "three.mp3"));
                MediaVaultEngine engine = new MediaVaultEngine(_db, DomainDirector.ProviderManager.Vault, DomainDirector.ProviderManager.UserAuth,
                    DomainDirector.WatchedFoldersCollection.BackupRepository, 500, Log.Logging);

                engine.Go();
                Assert.Equal(new long[] { 3, 1, 1 }, Statuses(folder));

                engine.Go();
                engine.Go();
                Assert.Equal(new long[] { 3, 3, 1 }, Statuses(folder));
            }
        }

        [Fact]
        public void ATrackFileTheDatabaseHoldsByItsRemoteNameIsThatRow()
        {
            string album = Path.Combine(MusicFolder("remote"), "Artist A", "Album 1");
            _db.AddFolderLocal(album, DBConstants.ORIGIN_MEDIA_MUSIC);
            FileEntity remote = _db.AddFileRemote(new VaultFile { parentPath = album, name = "one.mp3", size = 1000 },
                DBConstants.SQLDB_OPERATION_DOWNLOAD, DBConstants.ORIGIN_MEDIA_MUSIC);

            FileEntity local = _db.AddFileLocal(Path.Combine(album, "one.mp3"), 1000, DBConstants.SQLDB_OPERATION_UPLOAD, DBConstants.ORIGIN_MEDIA_MUSIC);
            Assert.Equal(remote.RowId, local.RowId);
        }

        private MediaCloud Cloud()
        {
            return new MediaCloud(DomainDirector.ProviderManager.Vault, DomainDirector.ProviderManager.VaultExtensions,
                DomainDirector.ProviderManager.UserAuth, _helper, DomainDirector.WatchedFoldersCollection.BackupRepository.name, Log.Logging);
        }

        /// <summary>
        /// The wizard on a shown form with the folder's library loaded and its lists answering
        /// the user, as iTunesManager has it at Ready; stages also sees the load's stages.
        /// </summary>
        private static iTunesWizard ShownWizard(Form form, string folder, iTunesWizard.StageHandler stages = null)
        {
            Environment.SetEnvironmentVariable("SYNCDRIVE_MUSIC_FOLDER", folder);
            iTunesWizard wizard = new iTunesWizard();
            form.Controls.Add(wizard);
            form.Show();
            bool ready = false;
            wizard.OnStage += stages;
            wizard.OnStage += (stage, data) => ready |= stage == iTunesWizard.Stage.Ready;
            wizard.LoadITunes();
            Assert.True(Tray.WaitFor(() => ready));
            wizard.EnableListEvents = true;
            return wizard;
        }

        private static CheckedListBox List(iTunesWizard wizard, string name)
        {
            return (CheckedListBox)typeof(iTunesWizard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
        }

        /// <summary>
        /// A music folder of its own: Artist A/Album 1 holds one.mp3 (1000 bytes) and two.mp3
        /// (2000), Artist B/Album 2 three.mp3 (4000).
        /// </summary>
        private static string MusicFolder(string name)
        {
            string folder = Path.Combine(TestEnvironment.Root, "music-" + name);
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
        /// The status of one.mp3, two.mp3 and three.mp3 in the database (-1 for no row).
        /// </summary>
        private long[] Statuses(string folder)
        {
            return new[] { "Artist A/Album 1/one.mp3", "Artist A/Album 1/two.mp3", "Artist B/Album 2/three.mp3" }
                .Select(f => _db.GetFileLocal(Path.Combine(folder, f), DBConstants.ORIGIN_MEDIA_MUSIC))
                .Select(f => f == null ? -1 : f.Status).ToArray();
        }

        /// <summary>
        /// The file in the machine's repository, null when it is not there.
        /// </summary>
        private Node Stored(string path)
        {
            lock (_program.Server.Store)
            {
                CloudStore store = _program.Server.Store;
                return store.Find(store.FindRepo(store.FindAccountByName("alice"), DomainDirector.WatchedFoldersCollection.BackupRepository.name), path);
            }
        }
    }
}

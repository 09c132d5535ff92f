using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CloudServer = CloudService.CloudServer;
using CloudServerOptions = CloudService.CloudServerOptions;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.UX.InteractionModel.Desktop;
using Microsoft.Win32;
using Xunit;
using LocalisedStringTable = global::Infrastructure.SubstrateModel.LocalisedStringTable;

namespace SyncDrive.Tests
{
    /// <summary>
    /// Application update: the update the stand-in service advertises, as ApplicationUpdateManager
    /// reads, offers and downloads it, and the rules that decide whether it is offered.
    /// </summary>
    public class ApplicationUpdateTests
    {
        private const string RegistryKey = @"Software\JalvaRia\ApplicationUpdateTest";

        // The installer stand-in the build makes (stubs/UpdateInstaller).
        private static readonly string Installer = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(ApplicationUpdateTests).Assembly.Location), "../../../../../stubs/UpdateInstaller/bin/Debug/net48/UpdateInstaller.exe"));

        public ApplicationUpdateTests()
        {
            TestEnvironment.Init();
            RegistryProvider.SyncDriveRootKey = RegistryKey;
        }

        [Theory]
        [InlineData(false, UpdateType.Voluntary)]
        [InlineData(true, UpdateType.Mandatory)]
        public void AdvertisedUpdateIsOfferedDownloadedAndItsInstallerRun(bool mandatory, UpdateType expected)
        {
            string version = Offset(1);
            Recorder recorder = new Recorder();
            using (CloudServer server = StartServer(version, mandatory))
            {
                ApplicationUpdateManager manager = CheckAtStart(recorder);

                ApplicationUpdateData offered = recorder.Single<ApplicationUpdateManager.NewUpdateAvailableEvent>().UpdateData;
                Assert.Equal(expected, offered.Type);
                Assert.Equal(version, offered.Version);

                List<int> progress = new List<int>();
                manager.DownloadApplicationUpdate((s, e) => { lock (progress) progress.Add(e.ProgressPercentage); });
                ApplicationUpdateManager.UpdateDownloadedEvent done = recorder.Wait<ApplicationUpdateManager.UpdateDownloadedEvent>();
                Assert.Contains(progress, p => p > 0 && p < 100);
                Assert.Equal(File.ReadAllBytes(Installer), File.ReadAllBytes(done.Installer));

                string marker = Path.Combine(Path.GetDirectoryName(done.Installer), "installer-ran.txt");
                File.Delete(marker);
                Program.OnApplicationUpdateDownloaded(done.Installer, done.Version);
                Assert.True(SpinWait.SpinUntil(() => File.Exists(marker), 20000), "the installer stand-in did not run");
                Assert.Equal(version, new RegistryProvider().UpdateVersion);
            }
        }

        [Fact]
        public void NoUpdateIsOfferedWhenTheServiceAdvertisesNone()
        {
            Recorder recorder = new Recorder();
            using (CloudServer server = StartServer(null, false))
            {
                CheckAtStart(recorder);

                Assert.Empty(recorder.Events);
            }
        }

        [Fact]
        public void APeriodicCheckThatCannotReachTheServiceIsScheduledAgain()
        {
            ApplicationUpdateManager manager;
            using (CloudServer server = StartServer(null, false))
            {
                manager = CheckAtStart(new Recorder());
            }
            // The timer's check, run now that the service is gone.
            FieldInfo timer = typeof(ApplicationUpdateManager).GetField("_updateTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.NotNull(timer.GetValue(manager));
            typeof(ApplicationUpdateManager).GetMethod("CheckForUpdates", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { null });
            Assert.NotNull(timer.GetValue(manager));
        }

        [Theory]
        [InlineData(UpdateType.Voluntary, 1, true)]
        [InlineData(UpdateType.Voluntary, 0, false)]
        [InlineData(UpdateType.Voluntary, -1, false)]
        [InlineData(UpdateType.Mandatory, 1, true)]
        [InlineData(UpdateType.Mandatory, 0, false)]
        [InlineData(UpdateType.Mandatory, -1, false)]
        public void OnlyAVersionNewerThanTheRunningOneIsOffered(UpdateType type, int offset, bool offered)
        {
            ApplicationUpdateData data = new ApplicationUpdateData { Type = type, Version = Offset(offset) };
            List<ApplicationUpdateData> handed = new List<ApplicationUpdateData>();

            new SNCConfigWorker(data, TestEnvironment.Root + Path.DirectorySeparatorChar, "SDAPPUP.exe", handed.Add).getUpdatedApplication();

            Assert.Single(handed);
            Assert.Equal(offered, handed[0] != null);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void TheTrayOffersTheUpdateOnlyForAVersionNewerThanTheRunningOne(int offset, bool offered)
        {
            using (CloudServer server = StartServer(Offset(offset), false))
            {
                CheckAtStart(new Recorder());
                ContextMenuStrip menu = Tray.Form.SystemTray.ContextMenuStrip;
                menu.Show(0, 0);
                bool shown = menu.Items.Cast<ToolStripItem>().Single(i => i.Text == LocalisedStringTable.updateAvailableToolStripMenuItem).Available;
                menu.Close();
                Assert.Equal(offered, shown);
            }
        }

        /// <summary>
        /// The running program's version (the entry assembly's, as the update check reads it) with
        /// offset added to its major part.
        /// </summary>
        private static string Offset(int offset)
        {
            Version v = Assembly.GetEntryAssembly().GetName().Version;
            return new Version(v.Major + offset, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision)).ToString();
        }

        /// <summary>
        /// The update check at start, as Exec and Program.InitializeUI run it.
        /// </summary>
        private static ApplicationUpdateManager CheckAtStart(Recorder recorder)
        {
            ApplicationUpdateManager manager = ApplicationDirector.AppUpdateManager;
            manager.Initialize(new MySubject(), recorder);
            manager.RetrieveConfiguration(false);
            manager.PerformInitialUpdate();
            return manager;
        }

        private static CloudServer StartServer(string updateVersion, bool mandatory)
        {
            CloudServerOptions options = new CloudServerOptions
            {
                StoreDirectory = Path.Combine(TestEnvironment.Root, "update-store-" + Guid.NewGuid().ToString("N")),
                UpdateVersion = updateVersion,
                UpdateMandatory = mandatory,
                InstallerPath = updateVersion == null ? null : Installer,
                Log = null
            };
            CloudServer server = new CloudServer(options);
            server.Start();
            Registry.SetValue(@"HKEY_CURRENT_USER\" + RegistryKey, "SNCConfigHost", server.BaseUrl);
            return server;
        }

        /// <summary>
        /// Stands where ApplicationUpdateObserver is: records the events and ends the initial
        /// update as the observer does once the user has answered.
        /// </summary>
        private class Recorder : IObserver<IFeatureEvent>
        {
            public readonly List<IFeatureEvent> Events = new List<IFeatureEvent>();

            public void OnNext(IFeatureEvent value)
            {
                lock (Events)
                {
                    Events.Add(value);
                    Monitor.PulseAll(Events);
                }
                if (value is ApplicationUpdateManager.NewUpdateAvailableEvent)
                {
                    ApplicationDirector.AppUpdateManager.UpdateCompleteOrCancelled.Set();
                }
            }

            public T Single<T>()
            {
                lock (Events)
                {
                    return Assert.IsType<T>(Assert.Single(Events));
                }
            }

            public T Wait<T>()
            {
                lock (Events)
                {
                    DateTime end = DateTime.Now.AddSeconds(30);
                    while (!Events.Exists(e => e is T) && DateTime.Now < end)
                    {
                        Monitor.Wait(Events, 1000);
                    }
                    return (T)(object)Assert.Single(Events, e => e is T);
                }
            }

            public void OnError(Exception error)
            {
            }

            public void OnCompleted()
            {
            }
        }
    }

    /// <summary>
    /// The end of an update in the signed-in program.
    /// </summary>
    [Collection("Program")]
    public class ApplicationUpdateInstallerTests
    {
        [Fact]
        public void AnInstallerThatCannotStartLeavesTheProgramRunning()
        {
            try
            {
                Program.OnApplicationUpdateDownloaded(Path.Combine(TestEnvironment.Root, "missing", "SDAPPUP.exe"), "2.0.0.0");
                Assert.False(DomainDirector.WatchedFoldersCollection.IsExiting);
            }
            finally
            {
                DomainDirector.WatchedFoldersCollection.IsExiting = false;
                Program.ApplicationVisible(true);
            }
        }
    }
}

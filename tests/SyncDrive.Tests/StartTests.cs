using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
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
        public void TheUpgradeWarningFractionIsReadWithAPointUnderACommaCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(85, InfrastructureDirector.PersistenceManager.Configuration.GetUpgradeWarningLevelPercentage(), 6);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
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

        [Fact]
        public void ConfigXmlWithAnEmptyElementAndACommentIsRead()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<config><urlEndpoints><!-- service --><dvendpoint>/dv</dvendpoint></urlEndpoints><faq/></config>");

            Config config = new Config(ref doc);

            Assert.Equal("", config.Raw["faq"]);
            Assert.Equal("/dv", ((Config)config.Raw["urlEndpoints"]).Raw["dvendpoint"]);
        }

        [Fact]
        public void AutoDetectProxyTakesTheSystemsProxy()
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:3128");
            try
            {
                new RegistryProvider().ProxyType = ProxyConfigType.AutoDetectProxy;
                WebHttpBinding binding = new WebHttpBinding();
                IOHelper.ConfigureProxy(ref binding);
                Assert.Equal(new Uri("http://127.0.0.1:3128/"), WebRequest.DefaultWebProxy.GetProxy(new Uri("http://config.example/")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", null);
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void ARunningCheckThatFoundTheMutexTakenReleasesNothing()
        {
            // The named mutex exists (another instance holds it) while no process runs this program;
            // the check runs on a thread of its own, which does not hold the mutex.
            using (Mutex other = new Mutex(false, "Jalvaria.SyncDrive.AppRunningMutex"))
            {
                bool running = true;
                Exception error = null;
                Thread check = new Thread(() =>
                {
                    ThreadingManager threading = new ThreadingManager();
                    try
                    {
                        running = threading.ProcessAlreadyRunning();
                        threading.ReleaseMutex();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                });
                check.Start();
                check.Join();
                Assert.Null(error);
                Assert.False(running);
            }
        }
    }
}

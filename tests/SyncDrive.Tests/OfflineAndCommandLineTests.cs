using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Text;
using Infrastructure.SubstrateModel;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.UX.InteractionModel.Desktop;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// Offline start, the local storage quota and the command line, in the signed-in program.
    /// </summary>
    [Collection("Program")]
    public class OfflineAndCommandLineTests
    {
        private readonly ProgramFixture _program;
        private readonly RemoteClient _remote;

        public OfflineAndCommandLineTests(ProgramFixture program)
        {
            _program = program;
            _remote = new RemoteClient(program.Server.BaseUrl, "alice", "secret");
        }

        [Fact]
        public void AfterAnOfflineStartTheRestoredConnectionGoesOnlineOnceAndFilesSync()
        {
            Assert.NotNull(Tray.Form);
            DomainDirector.NetworkAccessManager.StartedOffline = true;
            IVaultProvider offline = DomainDirector.ProviderManager.Vault;

            Program.OnConnectionRestored();
            IVaultProvider online = DomainDirector.ProviderManager.Vault;
            Assert.False(DomainDirector.NetworkAccessManager.StartedOffline);
            Assert.NotSame(offline, online);

            Program.OnConnectionRestored();
            Assert.Same(online, DomainDirector.ProviderManager.Vault);

            byte[] bytes = Encoding.UTF8.GetBytes("written after the reconnect");
            File.WriteAllBytes(Path.Combine(_program.Drive, "reconnected.txt"), bytes);
            Assert.True(ProgramFixture.WaitFor(() =>
            {
                byte[] stored = _remote.Download("/reconnected.txt");
                return stored != null && Encoding.UTF8.GetString(stored) == Encoding.UTF8.GetString(bytes);
            }));
        }

        [Fact]
        public void LocalStorageEventsFollowTheQuotaAgainstUsagePlusPendingFiles()
        {
            MinifilterCommsManager manager = new MinifilterCommsManager(Log.Logging);
            List<string> events = new List<string>();
            manager.OnLocalStorageLimitReached += (usage, reported) => events.Add("reached " + reported);
            manager.OnLocalStorageNowAvailable += (usage, reported) => events.Add("available " + reported);
            long pending = DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk;
            try
            {
                manager.Usage = new Usage { allowed = 1000, total = 900 };
                DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk = 50;
                manager.LocalUsageChanged();
                DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk = 100;
                manager.LocalUsageChanged();
                manager.LocalUsageChanged();
                Assert.False(manager.IsVaultStorageLimitReached);
                DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk = 0;
                manager.LocalUsageChanged();
                manager.Usage = new Usage { allowed = 1000, total = 1000 };
                manager.LocalUsageChanged();
                Assert.True(manager.IsVaultStorageLimitReached);
            }
            finally
            {
                DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk = pending;
            }
            Assert.Equal(new[] { "reached 1000", "available 900", "reached 1000" }, events);
        }

        [Fact]
        public void CommandLineFlagsAreParsedAndOnlyTheFilesGivenAreCopiedToTheDriveOnceSignedIn()
        {
            CommandLineManager flags = new CommandLineManager();
            flags.ParseCommandLine(new[] { "-Development", "/OPCO", "UK", "-config", "settings.cfg" });
            Assert.True(flags.DevelopmentMode);
            Assert.Equal("uk", flags.OpCo);
            Assert.Equal("settings.cfg", flags.Config);

            string given = Path.Combine(TestEnvironment.Root, "given.txt");
            File.WriteAllText(given, "given on the command line");
            // Option values that name files: the translator's language file and a config file.
            string language = Path.Combine(TestEnvironment.Root, "lang.xml");
            string config = Path.Combine(TestEnvironment.Root, "option.cfg");
            File.WriteAllText(language, "<SyncDrive/>");
            File.WriteAllText(config, "");
            CommandLineManager program = ApplicationDirector.CommandLineManager;
            program.ParseCommandLine(new[] { "{3B885327-4AD6-4FFB-9EB2-4DD702C89E83}", "9_XX", language, "-config", config, given });
            Assert.Equal(config, program.Config);
            string drive = ApplicationDirector.PathManager.GetDrivePath();
            program.ProcessCommandLinePostLogin();
            // The status is still written once the arguments are gone.
            program.StatusQuery(TextWriter.Null);
            Assert.Equal("given on the command line", File.ReadAllText(Path.Combine(drive, "given.txt")));
            Assert.False(File.Exists(Path.Combine(drive, "lang.xml")));
            Assert.False(File.Exists(Path.Combine(drive, "option.cfg")));
            Assert.True(ProgramFixture.WaitFor(() => _remote.Download("/given.txt") != null));
        }

        [Fact]
        public void TheTranslatorOptionLoadsTheLanguageFileGiven()
        {
            string resource = new ResourceManager("UX.InteractionModel.Desktop.Properties.Resources", typeof(Program).Assembly).GetString("SyncDrive");
            string language = resource.Substring(resource.IndexOf("<Languages>"), resource.IndexOf("</Languages>") - resource.IndexOf("<Languages>") + 12)
                .Replace("name=\"1_IE_EN\"", "name=\"9_XX\"")
                .Replace("<String name=\"LoginTitle\" trans=\"true\">Sign in</String>", "<String name=\"LoginTitle\" trans=\"true\">Anmelden</String>");
            string file = Path.Combine(TestEnvironment.Root, "language.xml");
            File.WriteAllText(file, "<SyncDrive version=\"1.0\" schema=\"1.0\">" + language + "</SyncDrive>");
            string malformed = Path.Combine(TestEnvironment.Root, "malformed.xml");
            File.WriteAllText(malformed, "<SyncDrive");
            try
            {
                // As at start: the program's own table, then the language. A malformed file leaves
                // the program's own languages, so the default one is used.
                JalvaRia.SyncDrive.UX.InteractionModel.Desktop.StringTable.Initialise();
                LocalisedStringTable.CommandLineArgs = new[] { "{3B885327-4AD6-4FFB-9EB2-4DD702C89E83}", "9_XX", malformed };
                LocalisedStringTable.SetLanguage("1_IE_EN");
                Assert.True(LocalisedStringTable._StringTable.Languages.ContainsKey("1_IE_EN"));

                LocalisedStringTable.CommandLineArgs = new[] { "{3B885327-4AD6-4FFB-9EB2-4DD702C89E83}", "9_XX", file };
                LocalisedStringTable.SetLanguage("1_IE_EN");
                Assert.Equal("Anmelden", LocalisedStringTable.LoginTitle);
            }
            finally
            {
                LocalisedStringTable.CommandLineArgs = null;
                JalvaRia.SyncDrive.UX.InteractionModel.Desktop.StringTable.Initialise();
                LocalisedStringTable.SetLanguage("1_IE_EN");
            }
            Assert.Equal("Sign in", LocalisedStringTable.LoginTitle);
        }
    }
}

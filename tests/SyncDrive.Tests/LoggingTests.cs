using System.IO;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using Microsoft.Win32;
using Xunit;

namespace SyncDrive.Tests
{
    public class LoggingTests
    {
        public LoggingTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void LogWritesThroughDefaultLoggingAtTheRegistryLevel()
        {
            RegistryProvider.SyncDriveRootKey = PathManager.GetRegistryPath();
            Registry.SetValue(@"HKEY_CURRENT_USER\" + RegistryProvider.SyncDriveRootKey, "LogLevel", 3);
            string path = Path.Combine(TestEnvironment.Root, "logging-test.log");
            RegistryProvider registry = new RegistryProvider();

            using (DefaultLogging logging = new DefaultLogging(path))
            {
                Log.Logging = logging;
                Log.LogLevel = registry.LogLevel;
                Log.LogDebug0("below the level");
                Log.LogInformation("at the level");
                Log.LogError("above the level");
            }

            string text = File.ReadAllText(path);
            Assert.DoesNotContain("below the level", text);
            Assert.Contains("at the level", text);
            Assert.Contains("above the level", text);
        }

        [Fact]
        public void ALogPastTheSizeLimitGoesOnInANewFile()
        {
            string folder = Path.Combine(TestEnvironment.Root, "roll-over");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "roll.log");

            using (DefaultLogging logging = new DefaultLogging(path))
            {
                for (int i = 0; i < 1100; i++)
                    logging.LogError(new string('x', 1000));
                logging.LogError("past the limit");
            }

            Assert.True(new FileInfo(path).Length < DefaultLogging.MAX_FILE_SIZE + 2000);
            Assert.Contains("past the limit", File.ReadAllText(Path.Combine(folder, "roll1.log")));
        }
    }
}

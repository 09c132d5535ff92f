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
    }
}

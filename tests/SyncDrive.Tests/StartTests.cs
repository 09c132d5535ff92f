using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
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
    }
}

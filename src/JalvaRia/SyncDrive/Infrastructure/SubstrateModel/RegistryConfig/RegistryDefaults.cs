/*
 * Caches the server timeout, read once through a new RegistryProvider when this class is first
 * used, so later registry changes never reach it.
 */
namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig
{
    public static class RegistryDefaults
    {
        public static int DefaultServerTimeout
        {
            get; private set;
        }

        static RegistryDefaults()
        {
            var registry = new RegistryProvider();
            DefaultServerTimeout = registry.DefaultServerTimeout;
        }
    }
}

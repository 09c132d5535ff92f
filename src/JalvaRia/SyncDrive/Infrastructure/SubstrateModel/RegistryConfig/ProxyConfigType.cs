namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig
{
    /// <summary>
    /// Values of the registry's ProxyType setting.
    /// </summary>
    public static class ProxyConfigType
    {
        public const int NoProxy = 0;
        public const int AutoDetectProxy = 1;
        public const int ManualUnAuthenticatedProxy = 2;
    }
}

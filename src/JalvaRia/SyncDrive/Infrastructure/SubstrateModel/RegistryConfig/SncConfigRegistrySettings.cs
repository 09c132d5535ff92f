/*
 * Holds default values for the SNC configuration host and client keys declared in
 * RegistrySettings.
 */
using System;
using System.Net.Security;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig
{
    public static class SncConfigRegistrySettings
    {
        public const String DEFAULT_SNC_CONFIG_HOST = "https://cfg.cloud.example/";

        public const String DEFAULT_SNC_CONFIG_CLIENT = "IxmeNex";
    }
}

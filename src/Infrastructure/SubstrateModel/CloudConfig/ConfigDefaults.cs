/*
 * Default configuration values held as compile-time constants. Nearly all are strings that
 * consumers parse into numbers, booleans or comma-separated lists; one is a numeric long.
 */
using System;

namespace Infrastructure.SubstrateModel.CloudConfig
{
    class ConfigDefaults
    {
        /// <summary>
        /// Stored as text with a '.' decimal point, so it must be parsed with a culture that reads
        /// '.' as the decimal separator.
        /// </summary>
        public const String DEFAULT_UPGRADE_STORAGE_PERCENTAGE = "0.85";
        public const String DEFAULT_MODEM_POLL_PERIOD = "3000";
        public const String DEFAULT_POPUP_WARNING_INTERVAL_MINUTES = "10";
        public const String DEFAULT_UPDATE_CHECK_PERIOD_MINUTES = "360";
        public const String DEFAULT_VAULT_POLLING_PERIOD_SECONDS = "15";
        public const String DEFAULT_PROCESSING_RETRY_PERIOD_SECONDS = "180";
        public const String DEFAULT_KEY_UPDATE_APP_FROM_SNC_CONFIG = "true";
        public const String DEFAULT_GRANT_TYPE = "http://purl.oclc.org/webdata/auth/sso";
        public const String DEFAULT_FALLBACK_SETTINGS = "3000,5000,10000";
        public const String DEFAULT_DEPLOY_LOCAL_HELP = "true";
        public const String DEFAULT_DASHBOARD = "false";
        /// <summary>
        /// The only constant typed as a number, so callers use it without parsing.
        /// </summary>
        public const long DEFAULT_MEDIA_UPLOAD_LIMIT = 0;
        public const String DEFAULT_POLLING_BACKOFF = "15,60,30,180,45,360,60,600,120,1200,600,1800";
    }
}

/*
 * Holds the names of stored settings entries and their default values as compile-time constants,
 * so code that reads or writes settings shares one spelling for each key. Key names start with
 * REGKEY_, and a value paired with a key by its suffix starts with DEFAULT_. Several keys have no
 * paired default in this class.
 */
using System;
using System.Net.Security;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig
{
    /// <summary>
    /// Because these are const, their values are copied into each referencing assembly at compile
    /// time, so a changed value reaches that assembly only after it is rebuilt.
    /// </summary>
    public static class RegistrySettings
    {
        public const String REGKEY_FIRST_RUN = "firstRun";
        public const String REGKEY_ITUNES_RAN = "mediaWizardRan";
        public const Boolean DEFAULT_FIRST_RUN = true;
        public const string REGKEY_SHOW_WIZARD = "showWizard";
        public const Boolean DEFAULT_SHOW_WIZARD = false;

        public const String REGKEY_RECREATE_DB = "RecreateDB";
        public const Boolean DEFAULT_RECREATE_DB = true;
        public const String REGKEY_REQUIRE_REBOOT = "RequireReboot";
        public const Boolean DEFAULT_REQUIRE_REBOOT = false;

        /// <summary>
        /// In this group the constant names and the stored strings differ, so stored data is found
        /// by the string value, not by the constant name.
        /// </summary>
        public const String REGKEY_USER_NAME = "defaultLayout";

        public const String REGKEY_PROXY_CREDENTIALS = "standardLayout";

        public const String REGKEY_APP_TOKENS = "DBSchema";

        public const String REGKEY_CONFIG_CACHE = "backupSchema";

        public const String REGKEY_USAGE_CACHE = "componentLayout";

        /// <summary>
        /// No default is declared here for the tenant, LCID string or application identifier keys.
        /// </summary>
        public const String REGKEY_TENANT_ID = "tenant";

        public const String REGKEY_LCID_STRING = "LcidString";

        public const String REGKEY_APP_GUID = "ApplicationIdentifer";

        public const String REGKEY_DEFAULT_SERVER_TIMEOUT = "defaultServerTimeout";
        /// <summary>
        /// The timeout and poll interval defaults are plain integers, and this class does not fix
        /// their unit.
        /// </summary>
        public const int DEFAULT_SERVER_TIMEOUT = 180000;

        public const String REGKEY_DV_POLL_INTERVAL = "defaultDvPollInterval";
        public const int DEFAULT_DV_POLL_INTERVAL = 60000;
        public const String REGKEY_VAULT_LAST_MODIFIED = "vaultLastModified";
        /// <summary>
        /// "By default the client shall remember the hashed credentials
        /// </summary>
        public const String REGKEY_KEEP_SIGNED_IN = "keepSignedIn";
        public const Boolean DEFAULT_KEEP_SIGNED_IN = true;
        public const String REGKEY_ENABLE_POPUP_NOTIFICATIONS = "enablePopupNotifications";
        public const Boolean DEFAULT_ENABLE_POPUP_NOTIFICATIONS = true;


        /// <summary>
        /// Both pause flags default to true.
        /// </summary>
        public const String REGKEY_PAUSE_SYNC_ON_USING_USB_MODEM = "PauseSyncOnUsingUSBModem";
        public const Boolean DEFAULT_PAUSE_SYNC_ON_USING_USB_MODEM = true;
        public const String REGKEY_PAUSE_SYNC_WHEN_ROAMING = "pauseSyncWhenRoaming";
        public const Boolean DEFAULT_PAUSE_SYNC_WHEN_ROAMING = true;

        /// <summary>
        /// The host and client keys have no default in this class; DEFAULT_SNC_CONFIG_HOST and
        /// DEFAULT_SNC_CONFIG_CLIENT in SncConfigRegistrySettings supply them.
        /// </summary>
        public const String REGKEY_SNC_CONFIG_HOST = "SNCConfigHost";

        public const String REGKEY_SNC_CONFIG_CLIENT = "SNCConfigClient";

        /// <summary>
        /// Each of the remaining SNC keys is paired with a default for the client version, locale,
        /// OS, platform, platform version and OpCo.
        /// </summary>
        public const String REGKEY_SNC_CONFIG_CLIENT_VERSION = "SNCConfigClientVersion";
        public const String DEFAULT_SNC_CONFIG_CLIENT_VERSION = "0";
        public const String REGKEY_SNC_CONFIG_LOCALE = "SNCConfigLocale";
        public const String DEFAULT_SNC_CONFIG_LOCALE = "en_US";
        public const String REGKEY_SNC_CONFIG_OS = "SNCConfigOS";
        public const String DEFAULT_SNC_CONFIG_OS = "Android";
        public const String REGKEY_SNC_CONFIG_PLATFORM = "SNCConfigPlatform";
        public const String DEFAULT_SNC_CONFIG_PLATFORM = "Samsung";
        public const String REGKEY_SNC_CONFIG_PLATFORM_VERSION = "SNCConfigPlatformVersion";
        public const String DEFAULT_SNC_CONFIG_PLATFORM_VERSION = "SGH-T839";
        public const String REGKEY_SNC_CONFIG_OPCO = "OpCo";
        public const String DEFAULT_SNC_CONFIG_OPCO = "ie";

        /// <summary>
        /// The log level defaults to 0, and logging to pipe and to file both default to true.
        /// </summary>
        public const String REGKEY_LOG_LEVEL = "LogLevel";
        public const int DEFAULT_LOG_LEVEL = 0;
        public const String REGKEY_LOG_TO_PIPE = "LogToPipe";
        public const Boolean DEFAULT_LOG_TO_PIPE = true;
        public const String REGKEY_LOG_TO_FILE = "LogToFile";
        public const Boolean DEFAULT_LOG_TO_FILE = true;

        /// <summary>
        /// The proxy type defaults to 1 and the port to 8080.
        /// </summary>
        public const String REGKEY_PROXY_TYPE = "ProxyType";
        public const int DEFAULT_PROXY_TYPE = 1;
        public const String REGKEY_PROXY_HOST = "ProxyHost";
        public const String DEFAULT_PROXY_HOST = "";
        public const String REGKEY_PROXY_PORT = "ProxyPort";
        public const int DEFAULT_PROXY_PORT = 8080;

        public const String REGKEY_MAX_FILES_PER_SYNC = "MaxFilesPerSync";
        public const int DEFAULT_MAX_FILES_PER_SYNC = 1024;


        /// <summary>
        /// AssignedVDrive and DefaultDrive are separate entries with different defaults, "-" and
        /// "V", so code must read the one it means.
        /// </summary>
        public const String REGKEY_ASSIGNED_VDRIVE = "AssignedVDrive";
        public const String DEFAULT_ASSIGNED_VDRIVE = "-";
        public const String REGKEY_DEFAULT_DRIVE = "DefaultDrive";
        public const String DEFAULT_DRIVE = "V";

        //For uninstallaube check and update mechanism
        public const String UPDATE_VERSION = "UpdateVersion";
        /// <summary>
        /// UPDATE_VERSION has no REGKEY_ prefix but is an entry name like the others; its default
        /// is a four-part version string.
        /// </summary>
        public const String DEFAULT_UPDATE_VERSION = "0.0.0.0";

        public const String REGKEY_POLL_INTERVAL = "PollInterval";
        public const int DEFAULT_POLL_INTERVAL = 30;


        public const string REGKEY_SNC_CONFIG = "LayoutRoot";
        /// <summary>
        /// This path is the Windows Run key, whose values name programs started at logon, and
        /// REGKEY_START_WITH_WINDOWS is the value name under it; the trailing backslash lets a name
        /// be appended directly.
        /// </summary>
        public const String START_WITH_WINDOWS_ROOT_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Run\\";
        public const String REGKEY_START_WITH_WINDOWS = "SyncDrive";
        public const String DEFAULT_START_WITH_WINDOWS = "";

        public const string REGKEY_LANGUAGE = "Language";
        public const string REGKEY_CULTURE = "Culture";

       }
}

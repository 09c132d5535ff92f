using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    /// <summary>
    /// Flattens SNCConfig into a string lookup for the rest of the app. Most getters index the
    /// dictionary directly, so a key that was never added throws KeyNotFoundException rather than
    /// returning null.
    /// </summary>
    public class Configuration : IConfiguration
    {
        private static string KEY_AUTH_URI = "uri";
        private static string KEY_TIMEOUT = "timeout";
        private static string KEY_USERAGENT = "UserAgent";
        private static string KEY_CLIENT_PLATFORM = "ClientPlatform";
        private static string KEY_CLIENT_IDENTIFIER = "ClientIdentifier";
        private static string KEY_SCOPE_SERVICE = "ScopeService";
        private static string KEY_TENANT_ID = "TenantId";

        private static string KEY_VAULT_URI = "VaultServer";
        public static string RECENT_ACTIVITY_KEY = "RecentActivity";
        public static string ALLOW_OFFLINE_KEY = "AllowOffline";

        private Dictionary<string, string> _values = new Dictionary<string, string>();
        private bool _isLoaded = false;
        private bool _updateAvailable = false;

        #region Carrier Details fields

        private int[] _IdleTimeBackoff;
        /// <summary>
        /// Indicates whether to use the IE/Safari local help.
        /// </summary>
        private bool _deployLocalHelp;
        private bool _Dashboard;

        #endregion
        
        #region Config Detail fields

        /// <summary>
        /// SBM file size Limit
        /// </summary>
        private long _mediaUploadLimit;

        #endregion

        /// <summary>
        /// Every Add call here throws on a duplicate key. The constructor also assumes that
        /// CarrierDetails, ConfigDetails and OpCo are non-null, and that the polling period and the
        /// backoff list are present.
        /// </summary>
        public Configuration(SNCConfig sncConfig)
        {
            Log.LogDebug0("Entering Configuration");

            string serviceUrl = sncConfig.CarrierDetails.serviceURL;
            _values.Add(SNCConfig.KEY_SERVICE_URL, serviceUrl);
            _values.Add(KEY_SCOPE_SERVICE, sncConfig.CarrierDetails.service);
            _values.Add(SNCConfig.KEY_HELP_URL, sncConfig.CarrierDetails.helpURL);
            _values.Add(SNCConfig.KEY_REGISTRATION_URL, sncConfig.CarrierDetails.registrationURL);
            _values.Add(SNCConfig.KEY_TANDC_URL, sncConfig.CarrierDetails.tandcURL);
            _values.Add(KEY_AUTH_URI, serviceUrl + sncConfig.ConfigDetails.atpendpoint);
            _values.Add(KEY_VAULT_URI, serviceUrl + sncConfig.ConfigDetails.dvendpoint);
            _values.Add(SNCConfig.KEY_SERVICE_WEB_PAGE, sncConfig.ConfigDetails.webpageURL);
            _values.Add(SNCConfig.KEY_UPGRADE_URL, sncConfig.ConfigDetails.upgradeURL);
            _values.Add(SNCConfig.KEY_FORGOTTEN_PASSWORD_URL, sncConfig.ConfigDetails.forgottenpassword);
            _values.Add(SNCConfig.KEY_USER_NOT_REG_URL, sncConfig.ConfigDetails.registration);
            _values.Add(SNCConfig.KEY_ANDROID_URL, sncConfig.ConfigDetails.androidURL);
            _values.Add(SNCConfig.KEY_IPHONE_URL, sncConfig.ConfigDetails.iphoneURL);
            _values.Add(SNCConfig.KEY_FAQ_URL, sncConfig.ConfigDetails.faqURL);
            _values.Add(SNCConfig.KEY_UPGRADE_WARNING_LEVEL, sncConfig.ConfigDetails.upgradeStoragePercentage);
            _values.Add(SNCConfig.KEY_MODEM_POLL_PERIOD, sncConfig.ConfigDetails.modempollperiod);
            _values.Add(SNCConfig.KEY_POPUP_WARNING_INTERVAL_MINUTES, sncConfig.ConfigDetails.popupWarningIntervalMinutes);
            _values.Add(SNCConfig.KEY_UPDATE_CHECK_PERIOD_MINUTES, sncConfig.ConfigDetails.updateCheckPeriodMinutes);

            // Minimum vault polling period is 15 seconds. A configured "5" is stored as "15", and
            // "30" is stored unchanged.
            int min = System.Convert.ToInt32("15");
            int actual = System.Convert.ToInt32(sncConfig.ConfigDetails.vaultpollingperiodseconds);
            if (actual < min)
            {
                _values.Add(SNCConfig.KEY_VAULT_POLLING_PERIOD_SECONDS, "15");
            }
            else
            {
                _values.Add(SNCConfig.KEY_VAULT_POLLING_PERIOD_SECONDS, sncConfig.ConfigDetails.vaultpollingperiodseconds);
            }

            _values.Add(SNCConfig.KEY_PROCESSING_RETRY_PERIOD_SECONDS, sncConfig.ConfigDetails.processingretryperiodsecond);
            _values.Add(SNCConfig.KEY_UPDATE_APP_FROM_SNC_CONFIG, sncConfig.ConfigDetails.updateappfromsncconfig);
            _values.Add(SNCConfig.KEY_GRANT_TYPE, sncConfig.ConfigDetails.granttype);
            _values.Add(SNCConfig.KEY_FALLBACK_SETTINGS, sncConfig.ConfigDetails.fallbacksettings);
            _values.Add(SNCConfig.KEY_DEFAULT_REPOSITORY_NAME, sncConfig.ConfigDetails.defaultrepositoryname);

            _deployLocalHelp = sncConfig.ConfigDetails.deployLocalHelp;
            _Dashboard = sncConfig.ConfigDetails.Dashboard;

            _mediaUploadLimit = sncConfig.ConfigDetails.mediaUploadLimit;

            // The update keys exist only when UpdateDetails is present. When UpdateAvailable() is
            // false, GetUpdateVersion, GetUpdateLocation and GetUpdateLevel throw.
            if (sncConfig.UpdateDetails != null)
            {
                _values.Add(SNCConfig.KEY_UPDATE_VERSION, sncConfig.UpdateDetails.Version);
                _values.Add(SNCConfig.KEY_UPDATE_LOCATION,sncConfig.UpdateDetails.UpdateLocation);
                _values.Add(SNCConfig.KEY_UPDATE_MANDATORY, sncConfig.UpdateDetails.Mandatory);
                _updateAvailable = true;
            }

            string tenantId = sncConfig.CarrierDetails.OpCo;
            _values.Add(KEY_TENANT_ID, tenantId);
            // The entry assembly can be null, for example when called from unmanaged code, so "??"
            // stands in for the version.
            string version = Assembly.GetEntryAssembly() == null ? "??" : Assembly.GetEntryAssembly().GetName().Version.ToString();

             string userAgent = string.Format("{0}/{1} ({2}_{3}; Desktop) Windows/Win7", sncConfig.Client , version, 
                tenantId.ToLower(), tenantId.ToUpper());
            _values.Add(KEY_USERAGENT, userAgent);

             string clientAgent = "Windows/" + OSDetails.GetOSPlatformIdentifier();
            _values.Add(KEY_CLIENT_IDENTIFIER, clientAgent);
            _values.Add(KEY_CLIENT_PLATFORM, "DESKTOP");
            
            _IdleTimeBackoff = ParseNPString(sncConfig.ConfigDetails.IdleTimeBackoff);

            // If we got here then it means we are loaded and valid
            _isLoaded = true;

            return;

        }

        /// <summary>
        /// Splits on commas, skips empty entries and keeps only the integers that parse. "10,,x,20"
        /// becomes [10, 20], and "" becomes an empty array.
        /// </summary>
        private int[] ParseNPString(string pairs)
        {
            List<int> ints = new List<int>();

            string[] milisString = pairs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in milisString)
            {
                int mili;
                if (int.TryParse(item, out mili))
                {
                    ints.Add(mili);
                }
            }

            return ints.ToArray();
        }

        public String GetAuthUri()
        {
            return _values[KEY_AUTH_URI];
        }
        
        public String GetVaultUri()
        {
            return _values[KEY_VAULT_URI];
        }

        public String GetVaultExtensionUri()
        {
            // Replaces every "/api" in the vault URI with "/ext", not just the first one.
            return GetVaultUri().Replace("/api", "/ext");
        }

        /// <summary>
        /// The timeout key is absent until SetTimeout is called, so calling this earlier throws.
        /// </summary>
        public int GetTimeout()
        {
            return int.Parse(_values[KEY_TIMEOUT]);
        }

        /// <summary>
        /// Uses Add, so a second call throws ArgumentException.
        /// </summary>
        public void SetTimeout(int timeout)
        {
            _values.Add(KEY_TIMEOUT, timeout.ToString());
        }

        public string GetUserAgent()
        {
            return _values[KEY_USERAGENT];
        }

        public string GetClientPlatform()
        {
            return _values[KEY_CLIENT_PLATFORM];
        }

        public string GetClientIdentifier()
        {
            return _values[KEY_CLIENT_IDENTIFIER];
        }

        /// <summary>
        /// Get grant from SNC config file
        /// </summary>
        /// <returns></returns>
        public string GetGrant()
        {
            return _values[SNCConfig.KEY_GRANT_TYPE];
        }

        /// <summary>
        /// Get fallback setting from SNC config file
        /// </summary>
        /// <returns></returns>
        public string GetFallbackSettings()
        {
            return _values[SNCConfig.KEY_FALLBACK_SETTINGS];
        }

        /// <summary>
        /// Get default repository name from SNC config file
        /// </summary>
        /// <returns></returns>
        public string GetDefaultRepositoryName()
        {
            return _values[SNCConfig.KEY_DEFAULT_REPOSITORY_NAME];
        }

        public string GetTenantId()
        {
            return _values[KEY_TENANT_ID];
        }

        public string GetScopeService()
        {
            return _values[KEY_SCOPE_SERVICE];
        }

        public bool IsLoaded()
        {
            return _isLoaded;
        }

        /// <summary>
        /// Returns the string value associated with the key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public String GetAsString(String key)
        {
            if (_values.ContainsKey(key))
            {
                return _values[key];
            }

            return null;
        }

        /// <summary>
        /// Returns the boolean value associated with the key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Boolean GetAsBool(String key)
        {
            // A missing key gives false. A value that is present but not "true" or "false" throws
            // FormatException.
            String s = GetAsString(key);
            if ( s != null)
                return Boolean.Parse(s);
            return false;
        }

        /// <summary>
        /// Returns the numeric value associated with the key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public long GetAsLong(String key)
        {
            // A missing key gives 0. A value that is present but not numeric throws.
            String s = GetAsString(key);
            if (s != null)
                return long.Parse(s);
            return 0;
        }

        public Boolean DeployLocalHelp
        {
            get { return _deployLocalHelp; }
        }

        public long MediaUploadLimit
        {
            get { return _mediaUploadLimit; }
        }

        public Boolean Dashboard
        {
            get { return _Dashboard; }
        }

        public double GetUpgradeWarningLevelPercentage()
        {
            // The config holds a fraction, and this returns it as a percentage, so 0.85 gives 85.
            return 100 * Convert.ToDouble(_values[SNCConfig.KEY_UPGRADE_WARNING_LEVEL], CultureInfo.InvariantCulture);
        }

        public string GetUpgradeURL()
        {
            return _values[SNCConfig.KEY_UPGRADE_URL];
        }

        public string GetHelpURL()
        {
            return _values[SNCConfig.KEY_HELP_URL];
        }

        public string GetRegistrationURL()
        {
            return _values[SNCConfig.KEY_REGISTRATION_URL];
        }

        public string GetTermsAndConditionsURL()
        {
            return _values[SNCConfig.KEY_TANDC_URL];
        }

        public int GetModemPollPeriod()
        {
            return Convert.ToInt32(_values[SNCConfig.KEY_MODEM_POLL_PERIOD]);
        }

        public int GetPopupWarningIntervalMinutes()
        {
            return Convert.ToInt32(_values[SNCConfig.KEY_POPUP_WARNING_INTERVAL_MINUTES]);
        }

        public int GetUpdateCheckPeriodMinutes()
        {
            return Convert.ToInt32(_values[SNCConfig.KEY_UPDATE_CHECK_PERIOD_MINUTES]);
        }

        public int GetVaultPollingPeriodSeconds()
        {
            return Convert.ToInt32(_values[SNCConfig.KEY_VAULT_POLLING_PERIOD_SECONDS]);
        }

        public int GetProcessingRetryPeriodInSeconds()
        {
            return Convert.ToInt32(_values[SNCConfig.KEY_PROCESSING_RETRY_PERIOD_SECONDS]);
        }

        public Boolean UpdateAppFromSncConfig()
        {
            // Any conversion failure, including a missing key, counts as true.
            try
            {
                return Convert.ToBoolean(_values[SNCConfig.KEY_UPDATE_APP_FROM_SNC_CONFIG]);
            }
            catch (Exception)
            {
                return true;
            }
        }

        public bool UpdateAvailable()
        {
            return _updateAvailable;
        }

        public string GetUpdateVersion()
        {
            return _values[SNCConfig.KEY_UPDATE_VERSION];
        }

        public string GetUpdateLocation()
        {
            return _values[SNCConfig.KEY_UPDATE_LOCATION];
        }

        public int GetUpdateLevel()
        {
            return Convert.ToInt32(_values[SNCConfig.KEY_UPDATE_MANDATORY]);
        }

        public String GetServiceURL()
        {
            return _values[SNCConfig.KEY_SERVICE_URL];
        }

        public String GetServiceWebPage()
        {
            return _values[SNCConfig.KEY_SERVICE_WEB_PAGE];
        }

        public String GetAndroidURL()
        {
            return _values[SNCConfig.KEY_ANDROID_URL];
        }

        public String GetiPhoneURL()
        {
            return _values[SNCConfig.KEY_IPHONE_URL];
        }

        public String GetFaqURL()
        {
            return _values[SNCConfig.KEY_FAQ_URL];
        }

        public String GetForgottenPasswordURL()
        {
            return _values[SNCConfig.KEY_FORGOTTEN_PASSWORD_URL];
        }

        public String GetNotRegisteredURL()
        {
            return _values[SNCConfig.KEY_USER_NOT_REG_URL];
        }
        public Int32[] IdleTimeBackoff
        {
            get
            {
                return  _IdleTimeBackoff;
            }
        }
    }
}

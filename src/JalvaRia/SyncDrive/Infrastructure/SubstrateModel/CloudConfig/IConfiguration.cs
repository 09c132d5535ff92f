using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    /// <summary>
    /// Application Configuration Properties
    /// </summary>
    public interface IConfiguration
    {
        // url used for requesting authentication to server 
        string GetAuthUri();
        // url used to initiate the vault REST API for DV poll login interfacing 
        string GetVaultUri();
        // url used to initiate the vault REST API for DV poll login interfacing 
        string GetVaultExtensionUri();
        // timeout in ms for all web service calls
        int GetTimeout();
        // update the timeout in ms for all web service calls
        void SetTimeout(int timeout);
        // UserAgent string
        string GetUserAgent();
        // configuration which specifies the keys to pass into scope
        string GetClientPlatform();
        // configuration which specifies the keys to pass into client_id
        string GetClientIdentifier();
        // configuration which specifies the keys to pass into scope
        string GetScopeService();
        // Note this field is being passed in client_secret
        string GetGrant();
        // fallback settings for SNC configuration
        string GetFallbackSettings();
        // default message for SNC configuration
        string GetDefaultRepositoryName();
        // uuid associated with this dataservice username , password and devices details
        string GetTenantId();

        /// <summary>
        /// Percentage level at which an upgrade warning is raised; the unit and range are set by
        /// the implementation, not by this contract.
        /// </summary>
        double GetUpgradeWarningLevelPercentage();
        // URL for software update when client upgrade is not mandatory
        string GetUpgradeURL();
        // URL passed to the requested web page for help screen
        string GetHelpURL();
        // URL passed to the requested web page for registration
        string GetRegistrationURL();
        // URL passed to the requested web page for ToC
        string GetTermsAndConditionsURL();

        /// <summary>
        /// Service address and web page are separate queries, so callers must not assume one can be
        /// derived from the other.
        /// </summary>
        string GetServiceURL();

        string GetServiceWebPage();

        string GetAndroidURL();

        string GetiPhoneURL();

        /// <summary>
        /// Help and account links are fetched per call, so each caller gets whatever the
        /// implementation holds at that moment.
        /// </summary>
        string GetFaqURL();
        string GetForgottenPasswordURL();
        string GetNotRegisteredURL();

        /// <summary>
        /// polling period for modem connection
        /// </summary>
        int GetModemPollPeriod();
        /// <summary>
        /// interval between warning notifications when dv storage is near to full
        /// </summary>
        int GetPopupWarningIntervalMinutes();
        // time period between VaultAPI requests for software update (in minutes)
        int GetUpdateCheckPeriodMinutes();
        // time between vault polling in seconds
        int GetVaultPollingPeriodSeconds();
        // time between trying to process failed files in seconds
        int GetProcessingRetryPeriodInSeconds();
        // sync the sync config data when updating the app version
        bool UpdateAppFromSncConfig();
        /// <summary>
        /// True only when a newer client build is known; version, location and level below describe
        /// that build.
        /// </summary>
        bool UpdateAvailable();

        string GetUpdateVersion();
        string GetUpdateLocation();
        /// <summary>
        /// Level of the pending update, read together with the upgrade URL, whose comment covers
        /// the non-mandatory case.
        /// </summary>
        int GetUpdateLevel();

        bool DeployLocalHelp {
            get;
        }

        /// <summary>
        /// Check this before the typed getters, since they read from the loaded configuration.
        /// </summary>
        Boolean IsLoaded();
        /// <summary>
        /// Keyed getters give raw access to entries that have no dedicated query in this interface.
        /// </summary>
        String GetAsString(String key);
        Boolean GetAsBool(String key);
        long GetAsLong(String key);
        long MediaUploadLimit { get; }

        bool Dashboard
        {
            get;
        }

        /// <summary>
        /// Back-off steps used while the client is idle; the array order gives the sequence of
        /// steps.
        /// </summary>
        int[] IdleTimeBackoff { get;  }
    }
}

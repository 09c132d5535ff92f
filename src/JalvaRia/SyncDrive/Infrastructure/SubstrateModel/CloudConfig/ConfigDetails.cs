using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    /// <summary>
    /// Settings block read from the service config. Every field is kept as a string except the
    /// three flags and the upload limit; Configuration converts the strings when they are read, so
    /// a value that isn't numeric fails there and not at load time.
    /// </summary>
    [Serializable]
    public class ConfigDetails
    {
       #region Attribute

       /// <summary>
       /// Read as a fraction. GetUpgradeWarningLevelPercentage multiplies it by 100, so "0.9" gives
       /// 90.
       /// </summary>
       String _upgradeStoragePercentage;
       String _modempollperiod;
       /// <summary>
       /// Path suffix, not a full URL. Configuration appends it to the carrier serviceURL to build
       /// the vault URI.
       /// </summary>
       String _dvendpoint;
       /// <summary>
       /// Path suffix that is appended to the carrier serviceURL to build the auth URI.
       /// </summary>
       String _atpendpoint;
       String _upgradeURL;
       String _forgottenpassword;
       String _registration;
       String _webpageURL;
       String _androidURL;
       String _iphoneURL;
       String _faqURL;
       String _popupWarningIntervalMinutes;
       String _updateCheckPeriodMinutes;
       /// <summary>
       /// Values below 15 are raised to 15 when loaded. The value must parse as an integer, or the
       /// Configuration constructor throws.
       /// </summary>
       String _vaultpollingperiodseconds;
       String _processingretryperiodsecond;
       /// <summary>
       /// Parsed with Convert.ToBoolean. A value that won't parse is treated as true.
       /// </summary>
       String _updateappfromsncconfig;
       String _granttype;
       String _fallbacksettings;
       String _defaultrepositoryname;
       
       /// <summary>
       /// Indicates whether to use the IE/Safari local help.
       /// </summary>
       Boolean _deployLocalHelp;

       // Media upload limit
       long _mediaUploadLimit;

       // Use to remove Dashboard if not required.
       bool _Dashboard;

       /// <summary>
       /// Comma-separated list of integers, for example "1000,5000,30000". Entries that don't parse
       /// are dropped. A null value makes the Configuration constructor throw.
       /// </summary>
       string _IdleTimeBackoff;
       #endregion
       #region Properties

       public String upgradeStoragePercentage
       {
           get { return _upgradeStoragePercentage; }
           set { _upgradeStoragePercentage = value; }
       }

       public String modempollperiod
       {
           get { return _modempollperiod; }
           set { _modempollperiod = value; }
       }

       public String dvendpoint
       {
           get { return _dvendpoint; }
           set { _dvendpoint = value; }
       }

       public String atpendpoint
       {
           get { return _atpendpoint; }
           set { _atpendpoint = value; }
       }

       public String upgradeURL
       {
           get { return _upgradeURL; }
           set { _upgradeURL = value; }
       }

       public String forgottenpassword
       {
           get { return _forgottenpassword; }
           set { _forgottenpassword = value; }
       }

       public String registration
       {
           get { return _registration; }
           set { _registration = value; }
       }

       
       public String webpageURL
       {
           get { return _webpageURL; }
           set { _webpageURL = value; }
       }

       public String androidURL
       {
           get { return _androidURL; }
           set { _androidURL = value; }
       }

       public String iphoneURL
       {
           get { return _iphoneURL; }
           set { _iphoneURL = value; }
       }

       public String faqURL
       {
           get { return _faqURL; }
           set { _faqURL = value; }
       }

       public String popupWarningIntervalMinutes
       {
           get { return _popupWarningIntervalMinutes; }
           set { _popupWarningIntervalMinutes = value; }
       }

       public String updateCheckPeriodMinutes
       {
           get { return _updateCheckPeriodMinutes; }
           set { _updateCheckPeriodMinutes = value; }
       }

       public String vaultpollingperiodseconds
       {
           get { return _vaultpollingperiodseconds; }
           set { _vaultpollingperiodseconds = value; }
       }

       public String processingretryperiodsecond
       {
           get { return _processingretryperiodsecond; }
           set { _processingretryperiodsecond = value; }
       }

       public String updateappfromsncconfig
       {
           get { return _updateappfromsncconfig; }
           set { _updateappfromsncconfig = value; }
       }

       public String granttype
       {
           get { return _granttype; }
           set { _granttype = value; }
       }

       public String fallbacksettings
       {
           get { return _fallbacksettings; }
           set { _fallbacksettings = value; }
       }

       public String defaultrepositoryname
       {
           get { return _defaultrepositoryname; }
           set { _defaultrepositoryname = value; }
       }

       public bool deployLocalHelp
       {
           get { return _deployLocalHelp; }
           set { _deployLocalHelp = value; }
       }
       public long mediaUploadLimit
       {
           get { return _mediaUploadLimit; }
           set { _mediaUploadLimit = value; }
       }
       public bool Dashboard
       {
           get { return _Dashboard; }
           set { _Dashboard = value; }
       }

       public string IdleTimeBackoff
       {
           get { return _IdleTimeBackoff; }
           set { _IdleTimeBackoff = value; }
       }
       #endregion
    }
}

/*
 * Builds a carrier's cloud configuration from an XML document in three steps. LoadCarrierDetails
 * picks the carrier element whose OpCo attribute matches the requested one, ignoring case.
 * LoadConfigDetails reads endpoints, URLs and tuning values from the config element, and
 * LoadUpdateDetails reads the pc update entry. LoadConfigDetails does nothing until a carrier has
 * matched and uses that carrier's service and help URLs as fallbacks, so LoadCarrierDetails must
 * run first. Paired helpers turn a missing element either into an SncConfigException or into a
 * logged default.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Linq;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DomainModel;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using Infrastructure.SubstrateModel.CloudConfig;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    [Serializable()]
    public class SNCConfig
    {
        #region CONSTANTS
        /// <summary>
        /// Names the loaders look up: the keys from KEY_OPCO_NAME to KEY_TANDC_URL are attributes
        /// of each carrier element, and the later keys name child elements under config.
        /// </summary>
        public static String CONFIG_NAME = "/config";
        public static String CARRIER_PATH = "/carriers/carrier";
        public static String UPDATE_PATH = "/update/details";
        public static String KEY_OPCO_NAME = "Name";
        public static String KEY_OPCO = "OpCo";
        public static String KEY_COUNTRY = "country";
        public static String KEY_MCC = "MCC";
        public static String KEY_REGISTRATION_URL = "registrationURL";
        public static String KEY_BROWSE_REGISTRATION = "browseRegistration";
        public static String KEY_SERVICE_IDENTIFIER = "service";
        public static String KEY_SERVICE_URL = "serviceURL";
        public static String KEY_HELP_URL = "helpURL";
        public static String KEY_TANDC_URL = "tandcURL";

        /// <summary>
        /// Both endpoints sit under the urlEndpoints child of config and are required.
        /// </summary>
        public static String KEY_ENDPOINTS_NODE = "urlEndpoints";
        public static String KEY_ATP_ENDPOINT = "atpendpoint";
        public static String KEY_DV_ENDPOINT = "dvendpoint";

        /// <summary>
        /// Children of the url node; each one falls back to a URL of the matched carrier when it is
        /// absent.
        /// </summary>
        public static String KEY_URL_NODE = "url";
        public static String KEY_UPGRADE_URL = "upgrade";
        public static String KEY_FORGOTTEN_PASSWORD_URL = "forgottenpassword";
        public static String KEY_USER_NOT_REG_URL = "usernotregistered";
        public static String KEY_SERVICE_WEB_PAGE = "webpage";
        public static String KEY_ANDROID_URL = "android";
        public static String KEY_IPHONE_URL = "iphone";
        public static String KEY_FAQ_URL = "faq";

        /// <summary>
        /// Direct children of config; each is optional and takes a default when missing.
        /// </summary>
        public static String KEY_UPGRADE_WARNING_LEVEL = "upgradeStoragePercentage";
        public static String KEY_MODEM_POLL_PERIOD = "modempollperiod";
        public static String KEY_POPUP_WARNING_INTERVAL_MINUTES = "popupwarningintervalminutes";
        public static String KEY_UPDATE_CHECK_PERIOD_MINUTES = "updatecheckperiodminutes";
        public static String KEY_VAULT_POLLING_PERIOD_SECONDS = "vaultpollingperiodseconds";
        public static String KEY_PROCESSING_RETRY_PERIOD_SECONDS = "processingretryperiodseconds";
        public static String KEY_UPDATE_APP_FROM_SNC_CONFIG = "updateappfromsncconfig";
        public static String KEY_GRANT_TYPE = "granttype";
        public static String KEY_FALLBACK_SETTINGS = "fallbacksettings";
        public static String KEY_DEFAULT_REPOSITORY_NAME = "defaultrepositoryname";
        public static String KEY_DEPLOY_LOCAL_HELP = "deployLocalHelp";
        public static String KEY_DASHBOARD = "dashboard";
        public static String KEY_POLLING_BACKOFF = "pollingBackoff";
        public static String KEY_MEDIA_UPLOAD_LIMIT = "mediaUploadLimit";

        /// <summary>
        /// LoadUpdateDetails spells these same attribute names as literals, so renaming one here
        /// must be matched there.
        /// </summary>
        public static String KEY_UPDATE_VERSION = "Version";
        public static String KEY_UPDATE_LOCATION = "UpdateLocation";
        public static String KEY_UPDATE_MANDATORY = "Mandatory";
        #endregion

        #region DESERIALIZER & SERIALIZER
        /// <summary>
        /// Deserializes the data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static SNCConfig Deserialize(byte[] data)
        {
            // ReadObject throws if the bytes are not a serialized SNCConfig.
            DataContractSerializer serializer = new DataContractSerializer(typeof(SNCConfig));
            Stream streamData = new MemoryStream(data);
            SNCConfig returnValue = (SNCConfig)serializer.ReadObject(streamData);
            streamData.Close();
            return returnValue;
        }

        /// <summary>
        /// Serializes this instance.
        /// </summary>
        /// <returns></returns>
        public byte[] Serialize()
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(SNCConfig));
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, this);
            // ToArray copies the whole written buffer whatever the stream position, so no rewind
            // is needed after WriteObject.
            byte[] buffer = stream.ToArray();
            stream.Close();
            return buffer;
        }
        #endregion

        #region INTERNAL VARIABLES
        /// <summary>
        /// Set only by the Load methods and null until they run; the carrier stays null when no
        /// carrier matches.
        /// </summary>
        private CarrierDetails _detailsCarrier;
        private UpdateDetails _detailsUpdate;
        private ConfigDetails _detailsConfig;
        private String _client;
        #endregion

        #region PUBLIC PROPERTIES
        public UpdateDetails UpdateDetails
        {
            get { return _detailsUpdate; }
        }
        public CarrierDetails CarrierDetails
        {
            get { return _detailsCarrier; }
        }

        public ConfigDetails ConfigDetails
        {
            get { return _detailsConfig; }
        }

        public string Client
        {
            get { return _client; }
        }
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Stores only the client; all details stay null until the Load methods are called.
        /// </summary>
        public SNCConfig( String client ) 
        {
            _client = client;
        }
        #endregion

        /// <summary>
        /// A missing node or element, or a null element, makes the chained Element call return
        /// null, and reading Value then throws; that exception is wrapped in SncConfigException
        /// with the caller's message. An element that is present but empty yields an empty string,
        /// not an error.
        /// </summary>
        private string LoadRequiredParameter(ref XElement theElement, string node, string element, string errorMessage)
        {
            string value = null;
            try
            {
                value = theElement.Element(node).Element(element).Value;
            }
            catch (Exception ex)
            {
                throw new SncConfigException(errorMessage, ex);
            }

            return value;

        }

        /// <summary>
        /// Same rule as the two-level form, for a direct child of theElement.
        /// </summary>
        private string LoadRequiredParameter(ref XElement theElement, string element, string errorMessage)
        {
            string value = null;
            
            try
            {
                value = theElement.Element(element).Value;
            }
            catch (Exception ex)
            {
                throw new SncConfigException(errorMessage, ex);
            }

            return value;

        }


        /// <summary>
        /// Same lookup as LoadRequiredParameter, but any failure is logged at debug level and the
        /// default is returned. For example, with no url node, upgrade resolves to the carrier's
        /// serviceURL. A present but empty element still returns an empty string instead of the
        /// default.
        /// </summary>
        private string LoadParameter(ref XElement theElement, string node, string element, string defaultParameter)
        {
            string result = null;
            try
            {
                result = theElement.Element(node).Element(element).Value;
            }
            catch (Exception)
            {
                Log.LogDebug0("Using default parameter for node: " + node + ", element " + element);
                result = defaultParameter;
            }
            return result;
        }

        /// <summary>
        /// Single-level form of the defaulting lookup; absence of the child, or a null theElement,
        /// returns defaultParameter.
        /// </summary>
        private string LoadParameter(ref XElement theElement, string element, string defaultParameter)
        {
            string result = null;
            try
            {
                result = theElement.Element(element).Value;
            }
            catch (Exception)
            {
                Log.LogDebug0("Using default parameter for: " + element);
                result = defaultParameter;
            }
            return result;
        }

        /// <summary>
        /// Loads Carrier-specific configuration
        /// </summary>
        public void LoadCarrierDetails(ref XDocument doc, String opco)
        {
            // Scans every carrier descendant and stops at the first whose OpCo attribute matches
            // opco; with no match the field becomes null. Before a match is found, a carrier
            // without an OpCo attribute throws NullReferenceException. A null opco throws as well.
            // A matched carrier missing any listed attribute also throws. ToLower uses the current
            // culture.
            _detailsCarrier = doc.Descendants("carrier").
                Where(c => c.Attribute(KEY_OPCO).Value.ToLower().Equals(opco.ToLower())).
                Select(c => new CarrierDetails
                {
                    Name = c.Attribute(KEY_OPCO_NAME).Value,
                    OpCo = c.Attribute(KEY_OPCO).Value,
                    country = c.Attribute(KEY_COUNTRY).Value,
                    MCC = c.Attribute(KEY_MCC).Value,
                    registrationURL = c.Attribute(KEY_REGISTRATION_URL).Value,
                    browseRegistration = c.Attribute(KEY_BROWSE_REGISTRATION).Value,
                    service = c.Attribute(KEY_SERVICE_IDENTIFIER).Value,
                    serviceURL = c.Attribute(KEY_SERVICE_URL).Value,
                    helpURL = c.Attribute(KEY_HELP_URL).Value,
                    tandcURL = c.Attribute(KEY_TANDC_URL).Value,
                }).FirstOrDefault();
        }

        /// <summary>
        /// Loads Config-specific configuration
        /// </summary>
        public void LoadConfigDetails(ref XDocument doc)
        {
            // Only attempt to load if we have valid CarrierDetails
            if (null != _detailsCarrier)
            {
                // Takes the first config element anywhere in the document. If there is none, el is
                // null and the required endpoint reads below throw SncConfigException.
                XElement el = doc.Descendants("config").Select(e => e).FirstOrDefault();
                // The new object replaces any earlier one before the required reads, so if they
                // throw, _detailsConfig is left holding this mostly empty instance.
                _detailsConfig = new ConfigDetails();

                // The two required values are read first, so a missing endpoint aborts before any
                // optional value is loaded.
                _detailsConfig.dvendpoint = LoadRequiredParameter(ref el, KEY_ENDPOINTS_NODE, KEY_DV_ENDPOINT, "Error retrieving DV endpoint from config.");
                _detailsConfig.atpendpoint = LoadRequiredParameter(ref el, KEY_ENDPOINTS_NODE, KEY_ATP_ENDPOINT, "Error retrieving ATP endpoint from config.");
                _detailsConfig.defaultrepositoryname = LoadParameter(ref el, KEY_DEFAULT_REPOSITORY_NAME, "SyncDrive");

                _detailsConfig.upgradeURL = LoadParameter(ref el, KEY_URL_NODE, KEY_UPGRADE_URL, _detailsCarrier.serviceURL);
                _detailsConfig.forgottenpassword = LoadParameter(ref el, KEY_URL_NODE, KEY_FORGOTTEN_PASSWORD_URL, _detailsCarrier.serviceURL);
                // The registration field is read from the usernotregistered element.
                _detailsConfig.registration = LoadParameter(ref el, KEY_URL_NODE, KEY_USER_NOT_REG_URL, _detailsCarrier.serviceURL);
                // These tuning values are kept as text; parsing them is left to whoever reads
                // ConfigDetails.
                _detailsConfig.upgradeStoragePercentage = LoadParameter(ref el, KEY_UPGRADE_WARNING_LEVEL, ConfigDefaults.DEFAULT_UPGRADE_STORAGE_PERCENTAGE);
                _detailsConfig.modempollperiod = LoadParameter(ref el, KEY_MODEM_POLL_PERIOD, ConfigDefaults.DEFAULT_MODEM_POLL_PERIOD);
                _detailsConfig.popupWarningIntervalMinutes = LoadParameter(ref el, KEY_POPUP_WARNING_INTERVAL_MINUTES, ConfigDefaults.DEFAULT_POPUP_WARNING_INTERVAL_MINUTES);
                _detailsConfig.updateCheckPeriodMinutes = LoadParameter(ref el, KEY_UPDATE_CHECK_PERIOD_MINUTES, ConfigDefaults.DEFAULT_UPDATE_CHECK_PERIOD_MINUTES);
                _detailsConfig.vaultpollingperiodseconds = LoadParameter(ref el, KEY_VAULT_POLLING_PERIOD_SECONDS, ConfigDefaults.DEFAULT_VAULT_POLLING_PERIOD_SECONDS);
                _detailsConfig.processingretryperiodsecond = LoadParameter(ref el, KEY_PROCESSING_RETRY_PERIOD_SECONDS, ConfigDefaults.DEFAULT_PROCESSING_RETRY_PERIOD_SECONDS);
                _detailsConfig.updateappfromsncconfig = LoadParameter(ref el, KEY_UPDATE_APP_FROM_SNC_CONFIG, ConfigDefaults.DEFAULT_KEY_UPDATE_APP_FROM_SNC_CONFIG);
                _detailsConfig.granttype = LoadParameter(ref el, KEY_GRANT_TYPE, ConfigDefaults.DEFAULT_GRANT_TYPE);
                _detailsConfig.fallbacksettings = LoadParameter(ref el, KEY_FALLBACK_SETTINGS, ConfigDefaults.DEFAULT_FALLBACK_SETTINGS);
                _detailsConfig.androidURL = LoadParameter(ref el, KEY_URL_NODE, KEY_ANDROID_URL, _detailsCarrier.helpURL);
                _detailsConfig.iphoneURL = LoadParameter(ref el, KEY_URL_NODE, KEY_IPHONE_URL, _detailsCarrier.helpURL);
                _detailsConfig.faqURL = LoadParameter(ref el, KEY_URL_NODE, KEY_FAQ_URL, _detailsCarrier.helpURL);
                _detailsConfig.webpageURL = LoadParameter(ref el, KEY_URL_NODE, KEY_SERVICE_WEB_PAGE, _detailsCarrier.serviceURL);
                _detailsConfig.deployLocalHelp = false;
                Boolean isTrue;
                // TryParse accepts only true or false, ignoring case, and yields false otherwise.
                // A value such as yes or 1 therefore turns the flag off rather than taking the
                // default. isTrue is reused because TryParse always overwrites it.
                Boolean.TryParse(LoadParameter(ref el, KEY_DEPLOY_LOCAL_HELP, ConfigDefaults.DEFAULT_DEPLOY_LOCAL_HELP), out isTrue);
                _detailsConfig.deployLocalHelp = isTrue;
                Boolean.TryParse(LoadParameter(ref el, KEY_DASHBOARD, ConfigDefaults.DEFAULT_DASHBOARD), out isTrue);
                _detailsConfig.Dashboard = isTrue;
                long upload = 0;
                // The default is turned into text so it goes through the same parse. A non-numeric
                // or overflowing value such as 10MB gives 0, not the default.
                Int64.TryParse(LoadParameter(ref el, KEY_MEDIA_UPLOAD_LIMIT, ConfigDefaults.DEFAULT_MEDIA_UPLOAD_LIMIT.ToString()), out upload);
                _detailsConfig.mediaUploadLimit = upload;
                _detailsConfig.IdleTimeBackoff = LoadParameter(ref el, KEY_POLLING_BACKOFF, ConfigDefaults.DEFAULT_POLLING_BACKOFF);
            }

        }
        /// <summary>
        /// Loads Update-specific configuration
        /// </summary>
        public void LoadUpdateDetails(ref XDocument doc)
        {
            // Runs independently of the carrier. It expects update, pc, details with Mandatory,
            // Version and UpdateLocation attributes, plus pc, description with a text attribute.
            // Any missing piece throws NullReferenceException, unwrapped, after _detailsUpdate has
            // already been replaced.
            XElement el = doc.Descendants("update").Select(e => e).FirstOrDefault();
            _detailsUpdate = new UpdateDetails();
            _detailsUpdate.Mandatory = el.Element("pc").Element("details").Attribute("Mandatory").Value;
            _detailsUpdate.Version = el.Element("pc").Element("details").Attribute("Version").Value;
            _detailsUpdate.UpdateLocation = el.Element("pc").Element("details").Attribute("UpdateLocation").Value;
            _detailsUpdate.Description = el.Element("pc").Element("description").Attribute("text").Value;
        }
    }
}

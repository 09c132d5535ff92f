/*
 * Defines the XML shape of the service descriptor, and the class that assembles the carriers,
 * config and optional update documents into a CloudConfig SNCConfig. DoUpdate first calls
 * GetSNCConfigFiles, which takes the documents from a sideload folder when carriers and config are
 * both there. Otherwise, with comms enabled, it asks the configuration service for a descriptor
 * and downloads each named file, still letting any single sideloaded document win. DoUpdate then
 * loads the documents into a new SNCConfig and caches its serialized bytes through the persistence
 * manager. RetrieveSerializedConfig rebuilds the SNCConfig from that cache instead of the network.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;


// Might be a bit contrived but makes the code readable!!
using stream = System.IO.Stream;
using System.Xml.Serialization;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate;
using JalvaRia.Common;
using System.IO;
using System.Net;
using System.Xml.Linq;

using global::Infrastructure.SubstrateModel.RegistryConfig;


namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    /// <summary>
    /// With no XmlRoot given, XmlSerializer expects a root element named sncConfig. The version
    /// comes from an attribute on that root, and the other values come from child elements, two of
    /// them with dotted names such as config.xml. Each file value is later opened as an absolute
    /// URI.
    /// </summary>
    [DataContract]
    [XmlSerializerFormat]
    public class sncConfig
    {
        [XmlAttribute(AttributeName = "version")]
        public string version { get; set; }

        [XmlElement]
        public string roaming { get; set; }

        [XmlElement]
        public string carriers { get; set; }

        [XmlElement(ElementName = "config.xml")]
        public string config { get; set; }

        [XmlElement(ElementName = "appupdate.xml")]
        public string appupdate { get; set; }
    }

    public class SNCConfigurationUpdate : IDisposable
    {

        public XDocument ConfigDetails
        {
            get
            {
                return _docConfig;
            }
        }

        public XDocument CarriersDetails
        {
            get
            {
                return _docCarriers;
            }
        }

        public XDocument UpdateDetails
        {
            get
            {
                return _docUpdate;
            }
        }

        public JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig.SNCConfig SNCConfig
        {
            get
            {
                return _SNCConfig;
            }
        }

        private bool _disableComms;

        /// <summary>
        /// Get or set whether Application updater is allowed to use comms.
        /// </summary>
        public bool CommsEnabled
        {
            get { return !_disableComms; }
            set { _disableComms = !value; }
        }


        private RegistryProvider _rh = null;

        internal string _opco = null;

        private JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig.SNCConfig _SNCConfig = null;

        private XDocument _docConfig = null;

        private XDocument _docCarriers = null;

        private XDocument _docUpdate = null;

        /// <summary>
        /// When set, DoUpdate uses this as the update document, whatever was loaded.
        /// </summary>
        internal XDocument testUpdateDetails = null;

        internal string sideloadTestLocation = null;

        /// <summary>
        /// This field and the next are copied onto SNCConfigRequest as streamTest and versionTest
        /// when set.
        /// </summary>
        internal Stream requestTestStream = null;

        internal string requestTestVersion = null;

        /// <summary>
        /// When set, this address replaces the registry's SNCConfigHost.
        /// </summary>
        internal string testAddress = null;


        public SNCConfigurationUpdate(string opco, bool initDisableComms)
        {
            this.CommsEnabled = !initDisableComms;
            _opco = opco;

            _rh = new RegistryProvider();
        }

        public void DoUpdate()
        {
            // GetSNCConfigFiles throws SncConfigException or PersistenceEncryptionException on
            // failure, so DoUpdate stops before building an SNCConfig.
            GetSNCConfigFiles();

            _SNCConfig = new JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig.SNCConfig(_rh.SNCConfigClient);

            // _SNCConfig was just constructed, so the real test is on the two documents. Documents
            // left from an earlier DoUpdate are reused unless ReleaseXDocuments cleared them.
            if(_SNCConfig != null && _docCarriers != null && _docConfig != null)
            {
                // The documents are passed by ref, so the load methods may replace the ones held
                // in these fields.
                _SNCConfig.LoadCarrierDetails(ref _docCarriers, _opco);

                _SNCConfig.LoadConfigDetails(ref _docConfig);

                _docUpdate = (testUpdateDetails == null) ? _docUpdate : testUpdateDetails;

                if (null != _docUpdate)
                {
                    _SNCConfig.LoadUpdateDetails(ref _docUpdate);
                }

                SerializeConfig();
            }
            else
            {
                // Also reached when comms are disabled and no complete sideload exists, because
                // GetSNCConfigFiles then sets nothing.
                Log.LogError("Partial configuration");

                throw new Exception("Partial configuration");
            }
        }

        /// <summary>
        /// Requires a loaded _SNCConfig; DoUpdate calls this only after the documents are loaded
        /// into it.
        /// </summary>
        internal void SerializeConfig()
        {
            byte[] serializedData = _SNCConfig.Serialize();
            // cache this for the next time the app runs.
            InfrastructureDirector.PersistenceManager.CacheConfigDetails(serializedData);
        }

        /// <summary>
        /// Restores the SNCConfig from the bytes written by SerializeConfig. A missing cache
        /// throws. A PersistenceEncryptionException is only logged and leaves _SNCConfig unchanged,
        /// and any other exception propagates.
        /// </summary>
        public void RetrieveSerializedConfig()
        {
            try
            {
                byte[] serializedData = InfrastructureDirector.PersistenceManager.RetrieveCachedConfigDetails();
                if (null != serializedData)
                {
                    _SNCConfig = JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig.SNCConfig.Deserialize(serializedData);
                }
                else
                {
                    Log.LogError("Unable to retrieve cached configuration.");
                    throw new Exception("Unable to retrieve cached configuration.");
                }
            }
            catch (Exception pe)
            {
                if (pe is PersistenceEncryptionException)
                {
                    Log.LogError(pe);
                }
                else
                {
                    throw;
                }
            }
        }

        internal string GetSNCConfigAddress()
        {
            return _rh.SNCConfigHost;
        }

        /// <summary>
        /// The sideload wins outright when it supplies both carriers and config, and its update
        /// document is taken as it is, even when null.
        /// </summary>
        internal void GetSNCConfigFiles()
        {
            SNCConfigRequest sncConfigReq = null;
            try
            {
                AppUpdate.SideLoad sideload = new AppUpdate.SideLoad();

                if (null != sideloadTestLocation)
                {
                    sideload.testlocation = sideloadTestLocation;
                }
                sideload.Load();

                if (sideload.Loaded && (null != sideload.Carriers) && (null != sideload.Config))
                {
                    _docCarriers = sideload.Carriers;
                    _docConfig = sideload.Config;
                    _docUpdate = sideload.Update;

                    return;
                }

                // With comms disabled and no full sideload, nothing is set and no exception is
                // raised here.
                if(CommsEnabled)
                {
                    string sncConfigAddress = (testAddress == null) ? GetSNCConfigAddress() : testAddress;

                    JalvaRia.Common.Log.LogInformation("AppUpdater.GetSNCConfigFiles: GetSNCConfigAddress returns: " +
                                                        (string.IsNullOrEmpty(sncConfigAddress) ? "<NULL>" : sncConfigAddress));
                    // The service address, client name and timeout come from the registry, and
                    // SNCConfigRequest treats the timeout as milliseconds.
                    sncConfigReq = new SNCConfigRequest(sncConfigAddress,
                                                            _opco,
                                                            _rh.SNCConfigClient,
                                                            _rh.DefaultServerTimeout);

                    if (null != requestTestStream)
                    {
                        sncConfigReq.streamTest = requestTestStream;
                    }

                    if (null != requestTestVersion)
                    {
                        sncConfigReq.versionTest = requestTestVersion;
                    }

                    sncConfigData sncConfigData = null;
                    // sncConfigReq was just created, so the descriptor is always requested with
                    // version "0". It is disposed here on success, and the catch disposes it when
                    // the request throws.
                    if (null != sncConfigReq)
                    {
                        sncConfigData = sncConfigReq.GetSNCConfigFiles("0");
                        sncConfigReq.Dispose();
                    }


                    // Each sideloaded document still takes precedence over its downloaded copy
                    // when only some of the sideload files loaded.
                    if (sideload.Loaded && sideload.Carriers != null)
                    {
                        _docCarriers = sideload.Carriers;
                    }
                    else
                        if (null != sncConfigData.CarriersFile)
                        {
                            // A failed download is only logged and leaves the field as it was, so
                            // DoUpdate's check catches a missing carriers or config document.
                            ReadStreamToXDocument(sncConfigData.CarriersFile, ref _docCarriers);
                        }
                    


                    if (sideload.Loaded && sideload.Config != null)
                    {
                        _docConfig = sideload.Config;
                    }
                    else
                        if (null != sncConfigData.ConfigFile)
                        {
                            ReadStreamToXDocument(sncConfigData.ConfigFile, ref _docConfig);
                        }
                   


                    if (sideload.Loaded && sideload.Update != null)
                    {
                        _docUpdate = sideload.Update;
                    }
                    else
                        if (null != sncConfigData.ApplicationUpdateFile)
                        {
                            ReadStreamToXDocument(sncConfigData.ApplicationUpdateFile, ref _docUpdate);
                        }
                    // The descriptor's version is written back to the registry; a null version
                    // attribute is stored as "0".
                    _rh.SNCConfigClientVersion = sncConfigData.Version.ToString();
                }
            }
            catch (Exception e)
            {
                if (null != sncConfigReq)
                {
                    sncConfigReq.Dispose();
                    sncConfigReq = null;
                }
                Log.LogError("SNCConfigurationUpdate.GetConfig", e);
                // A PersistenceEncryptionException passes through unwrapped, and every other
                // failure is wrapped in SncConfigException.
                if (e is PersistenceEncryptionException)
                {
                    throw;
                }
                throw new CloudConfig.SncConfigException("Error retrieving configuration details.", e);
            }
        }

        /// <summary>
        /// Returns the part after the last '/', or null when there is none; for example
        /// "a/b/config.xml" gives "config.xml".
        /// </summary>
        internal string GetFileName(string location)
        {
            int n = location.LastIndexOf('/');
            if (-1 != n)
            {
                string filename = location.Substring(n + 1);
                return filename;
            }

            return null;
        }

        /// <summary>
        /// Returns true when the request completed, and docTarget is replaced only when parsing
        /// succeeds. A relative location makes new Uri throw, which is logged and reported as
        /// false.
        /// </summary>
        internal bool ReadStreamToXDocument(string location, ref XDocument docTarget)
        {
            string filename = GetFileName(location);

            bool success = false;

            try
            {
                Uri serverFUri = new Uri(location);
                WebClient webClient = new WebClient();

                Stream streamFile = webClient.OpenRead(serverFUri);

                if (null != streamFile)
                {
                    StreamReader streamReader = new StreamReader(streamFile);

                    try
                    {
                        docTarget = XDocument.Load(streamReader);
                    }
                    finally
                    {
                        streamReader.Close();
                        streamFile.Close();
                    }
                }

                webClient.Dispose();
                success = true;
                
            }
            catch (Exception ex)
            {
                Log.LogError("Error reading stream for: " + GetFileName(location), ex);
            }

            return success;
        }

        /// <summary>
        /// Clearing these makes the next DoUpdate rely only on freshly fetched or sideloaded files.
        /// </summary>
        public void ReleaseXDocuments()
        {
            _docConfig = null;
            _docCarriers = null;
            _docUpdate = null;
        }

        public void Dispose()
        {
            ReleaseXDocuments();
        }
    }
}

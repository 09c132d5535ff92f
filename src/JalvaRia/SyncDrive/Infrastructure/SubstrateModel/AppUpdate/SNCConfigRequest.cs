/*
 * Builds a REST channel to the configuration service and fetches an XML descriptor that names the
 * carriers, config and app-update files. The constructor picks a transport-secured WebHttpBinding
 * when the server address begins with "https:". It applies the timeout to open, send and receive,
 * applies the proxy settings, and creates one channel that is used for the object's whole
 * lifetime. Each Get method opens an OperationContextScope on that channel, sets the client
 * headers, reads the returned stream into sncConfig with XmlSerializer and wraps the result in
 * sncConfigData. Failures inside the request are rethrown as SncConfigException, and Dispose
 * aborts the factory.
 */
using System;
using System.ServiceModel;
using stream = System.IO.Stream;
using System.Xml.Serialization;
using System.Reflection;
using System.ServiceModel.Web;
using JalvaRia.Common;



namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate
{
    class SNCConfigRequest : IDisposable
    {
        private Uri _uri;
        private string _opco;
        private string _client;
        private int _serverTimeout;

        /// <summary>
        /// Created once in the constructor; its single channel serves every request until Dispose
        /// aborts it.
        /// </summary>
        private WebChannelFactory<ISNCConfigRequest> _factory = null;
        private ISNCConfigRequest _sncconfigChannel = null;
        private sncConfig _sncConfig = null;

        /// <summary>
        /// When set, both Get methods deserialize this stream instead of calling the service, and
        /// they close it afterwards, so it can be read only once.
        /// </summary>
        internal stream streamTest = null;
        /// <summary>
        /// When set, this text replaces the assembly version in the User-Agent.
        /// </summary>
        internal string versionTest = null;

        public SNCConfigRequest(string server, string opco, string client, int serverTimeout)
        {
            _opco = opco;
            _client = client;
            _serverTimeout = serverTimeout;

            WebHttpBinding wbinding = null;

            // The scheme test ignores case through ToLower; any other address, including plain
            // http, gets an unsecured binding.
            if (server.ToLower().StartsWith("https:"))
            {
                wbinding = new WebHttpBinding(WebHttpSecurityMode.Transport);
            }
            else
            {
                wbinding = new WebHttpBinding();
            }

            // Caps a received message at 104857600 bytes, which is 100 MiB.
            wbinding.MaxReceivedMessageSize = 104857600;

            // serverTimeout (the registry's defaultServerTimeout) is in milliseconds.
            wbinding.OpenTimeout = TimeSpan.FromMilliseconds(serverTimeout);
            wbinding.SendTimeout = TimeSpan.FromMilliseconds(serverTimeout);
            wbinding.ReceiveTimeout = TimeSpan.FromMilliseconds(serverTimeout);

            wbinding.AllowCookies = true;

            // The binding is passed by ref, so the helper may adjust or replace it before the
            // factory is built from it.
            IOHelper.ConfigureProxy(ref wbinding);

            // new Uri throws UriFormatException on a relative or malformed address, after the
            // binding has already been built.
            _uri = new Uri(server);

            _factory = new WebChannelFactory<ISNCConfigRequest>(wbinding, _uri);
            _sncconfigChannel = _factory.CreateChannel();
        }

        private void SetSncRequestHeaders(WebOperationContext context)
        {
            string OS = "Windows/" + OSDetails.GetOSPlatformIdentifier();

            string UserAgent = string.Format("{0}/{1} ({2}_{3}; Desktop) {4}",
                                                    _client,
                                                    (versionTest == null) ? typeof(SNCConfigRequest).Assembly.GetName().Version.ToString() : versionTest, 
                                                        _opco.ToLower(),
                                                        _opco.ToUpper(),
                                                        OS);

            context.OutgoingRequest.UserAgent = UserAgent;
            context.OutgoingRequest.Headers.Add("X-Client-Platform", "DESKTOP");
            context.OutgoingRequest.Headers.Add("X-Client-Identifier", OS);
            context.OutgoingRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF8";
            context.OutgoingRequest.Accept = "application/vnd.jalvaria.snc.config.pri+xml";
        }
       
        public sncConfigData GetCarriersFile()
        {
            sncConfigData sncConfigData = null;

            // The scope makes this channel's context current for the headers and the single call
            // below, and it is disposed before the method returns.
            using (OperationContextScope riScope = new OperationContextScope(_sncconfigChannel as IContextChannel))
            {
                SetSncRequestHeaders(WebOperationContext.Current);
                try
                {
                    // The finally block closes the response stream even when XML deserialization
                    // throws.
                    stream returnStream = (null == streamTest) ? _sncconfigChannel.GetSNCConfigCarrier() : streamTest;
                    XmlSerializer ser = new XmlSerializer(typeof(sncConfig));

                    try
                    {
                        _sncConfig = (sncConfig)ser.Deserialize(returnStream);
                    }
                    finally
                    {
                        returnStream.Close();
                    }
                    // The last descriptor read is also kept in _sncConfig until Dispose clears it.
                    sncConfigData = new sncConfigData(_sncConfig);
                }
                catch (Exception e)
                {
                    // Only failures from the call, the parsing or the wrapping are converted here;
                    // errors while creating the scope or setting the headers propagate unwrapped.
                    throw new CloudConfig.SncConfigException("Error retrieving carrier details.", e);
                }
            }

            return sncConfigData;
        }

        public sncConfigData GetSNCConfigFiles(string version)
        {
            sncConfigData sncConfigData = null;

            using (OperationContextScope riScope = new OperationContextScope(_sncconfigChannel as IContextChannel))
            {
                SetSncRequestHeaders(WebOperationContext.Current);
                try
                {
                    // The opco is sent lower-cased along with the caller's version string;
                    // SNCConfigurationUpdate passes "0".
                    stream returnStream = (null == streamTest) ? _sncconfigChannel.GetSNCConfigFiles(_opco.ToLower(), version) : streamTest;
                    XmlSerializer ser = new XmlSerializer(typeof(sncConfig));

                    try
                    {
                        _sncConfig = (sncConfig)ser.Deserialize(returnStream);
                    }
                    finally
                    {
                        returnStream.Close();
                    }
                    sncConfigData = new sncConfigData(_sncConfig);
                }
                catch (Exception e)
                {
                    throw new CloudConfig.SncConfigException("Error retrieving configuration details.", e);
                }
            }

            return sncConfigData;
        }

        /// <summary>
        /// A second call finds _factory null and only clears the fields again.
        /// </summary>
        public void Dispose()
        {
            // Aborting the factory also releases the channel it made.
            if (_factory != null)
            {
                _factory.Abort();
                _factory = null;
            }
            _sncconfigChannel = null;
            _sncConfig = null;
        }

    }
}

/*
 * Declares the web service contract that fetches cloud configuration as raw XML streams, either
 * the default document or one for a given OpCo and version. It also declares an update-type enum
 * and an event-handler delegate.
 */
using System;
using System.IO;

using JalvaRia.Common;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Web;

using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    public enum UpdateType  { Undef = -1, Voluntary = 0, Mandatory = 1};


    [ServiceContractAttribute( Namespace = "http://sng.jalvaria.com/ns/2.0" )]
    interface ISNCConfigRequest
    {
        /// <summary>
        /// Fixed path for the default configuration; the bare style returns the XML stream
        /// unwrapped.
        /// </summary>
        [OperationContractAttribute]
        [WebGet(UriTemplate = "snc-conf/snc-config/default",
                ResponseFormat = WebMessageFormat.Xml,
                BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetSNCConfigCarrier( );

        /// <summary>
        /// opco fills the path segment and version the query string; both bind to the parameters by
        /// name.
        /// </summary>
        [WebGet( UriTemplate = "snc-conf/snc-config/{opco}?version={version}",
                ResponseFormat = WebMessageFormat.Xml,
                BodyStyle = WebMessageBodyStyle.Bare )]
        [OperationContractAttribute]
        Stream GetSNCConfigFiles( String opco, String version );
    }

    public delegate void AuthEventHandler(object sender, EventArgs e);
}

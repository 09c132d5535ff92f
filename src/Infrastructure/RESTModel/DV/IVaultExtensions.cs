/*
 * Declares the WCF REST contract for the vault extension service: a POST that sends a raw XML
 * playlist stream and a GET that lists playlists, both addressed by user id and both returning the
 * raw XML reply as a Stream.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;

namespace Infrastructure.RESTModel.DV
{
    [ServiceContract(Namespace = "http://dv.jalvaria.com/ns/1.5")]
     public interface IVaultExtensions
     {

        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/playlist",
            ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        Stream CreatePlaylist(string useruid, Stream playlistDefinition);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "user/{useruid}/playlist",
            ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetPlaylists(string useruid);
     }
}

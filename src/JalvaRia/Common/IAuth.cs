using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace JalvaRia.Common
{
    /// <summary>
    /// Service Contract for the authentication server. The URIs are relative to the configured
    /// auth URI (carrier serviceURL + atpendpoint).
    /// </summary>
    [ServiceContract(Namespace = "http://dv.jalvaria.example/ns/1.5")]
    public interface IAuth
    {
        /// <summary>
        /// Signs a user in with a form-encoded body (client_id, client_secret, grant_type, tenant_id);
        /// replies with a JSON UserAuth and the session cookie.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "token", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetAccessToken(Stream body);

        /// <summary>
        /// Renews the session with a form-encoded body (client_id, grant_type=refresh_token,
        /// refresh_token, tenant_id); replies as GetAccessToken.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "token/refresh", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetRefreshToken(Stream body);

        /// <summary>
        /// Ends the user's session; replies 204.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "session/{lcid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream SessionDelete(string lcid);
    }
}

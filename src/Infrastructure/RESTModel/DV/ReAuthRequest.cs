/*
 * Trades a refresh token for new credentials by posting a form-encoded body to the auth channel
 * and reading the JSON reply into Auth. The body is built from lcid, refresh token and tenant id,
 * and log lines bracket the call. The reply's HTTP status then comes from the current operation
 * context. The reply stream is disposed after it is either parsed on Success or handed to
 * SetErrors.
 */
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.IO;
using JalvaRia.Common;
using System.Runtime.Serialization.Json;

namespace Infrastructure.RESTModel.DV
{
    public class ReAuthRequest : BaseRequest
    {
        IAuth _theChannel;
        string _lcid;
        string _refreshToken;
        string _tenantid;

        public UserAuth Auth { get; private set; }

        public ReAuthRequest(string lcid, string refreshToken, string tenantid, ref IAuth channel) : base("GetRefreshToken")
        {
            _lcid = lcid;
            _refreshToken = refreshToken;
            _tenantid = tenantid;

            _theChannel = channel;
            // Auth starts null and is set only on Success, so null after the call means it failed.
            Auth = null;
        }

        protected override void MakeRequest()
        {
            string requestBody = string.Format("client_id={0}&grant_type=refresh_token&refresh_token={1}&tenant_id={2}", _lcid, _refreshToken, _tenantid);
            // The request body is kept in _stream, while the reply is read from its own local
            // stream.
            _stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(requestBody));

            Logging.LogInformation("Auth", "Making re-authentication request...");
            Stream response = _theChannel.GetRefreshToken(_stream);
            Logging.LogInformation("Auth", "...completed re-authentication request");

            HttpResponseMessageProperty outOfBandResponse = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            using (response)
            {
                if (outOfBandResponse.StatusCode == Success)
                {
                    // Unlike the vault requests, this reply is JSON, so DataContractJsonSerializer
                    // is used.
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UserAuth));
                    Auth = (UserAuth)serializer.ReadObject(response);
                    SetCookie(ref outOfBandResponse);
                }
                else
                {
                    // Errors are read from the reply stream.
                    SetErrors(ref response, outOfBandResponse.StatusCode);
                }
            }
        }
    }
}

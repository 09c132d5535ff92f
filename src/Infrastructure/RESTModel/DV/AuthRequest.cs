/*
 * Gets an access token: MakeRequest builds a form-encoded body from the credentials plus the
 * configured grant and tenant, sends it through the IAuth channel, and reads the HTTP status from
 * the current OperationContext. On the expected status the JSON reply becomes Auth and the
 * Set-Cookie header is kept; otherwise SetErrors records the status. Execute must run inside an
 * OperationContextScope on the channel, as Auth.AuthenticateUser does.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;



namespace Infrastructure.RESTModel.DV
{
    public class AuthRequest : BaseRequest
    {
        private IConfiguration _configuration;
        private IAuth _theChannel;

        private string _username;
        private string _password;

        public UserAuth Auth
        {
            get;
            private set;
        }

        public AuthRequest(string username, string password, ref IConfiguration configuration, ref IAuth channel)
            :base("GetAccessToken")
        {
            _username = username;
            _password = password;
            _configuration = configuration;
            _theChannel = channel;
            // Auth stays null unless the reply status matches Success, so a caller reading it
            // after a failed call gets null.
            Auth = null;
        }

        protected override void MakeRequest()
        {
            // Values go into the body as given, so they must already be URL-encoded; with username
            // a and password b the body starts client_id=a&client_secret=b&grant_type=.
            string requestBodyFormat = "client_id={0}&client_secret={1}&grant_type={2}&tenant_id={3}";
            string requestBody = string.Format(requestBodyFormat, _username, _password, _configuration.GetGrant(), _configuration.GetTenantId());

            _stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(requestBody));

            Stream result = _theChannel.GetAccessToken(_stream);
            HttpResponseMessageProperty responseMessageProperty = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (responseMessageProperty.StatusCode == Success)
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(JalvaRia.Common.UserAuth));
                Auth = (UserAuth)serializer.ReadObject(result);
                SetCookie(ref responseMessageProperty);
            }
            else
            {
                SetErrors(ref _stream, responseMessageProperty.StatusCode);
            }
        }

    }
}

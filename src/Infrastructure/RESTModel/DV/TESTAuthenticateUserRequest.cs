/*
 * Signs a user in through the vault channel with an account name and password, and parses the XML
 * reply into UserAuth. After the call, MakeRequest reads the reply's HTTP status from the current
 * operation context. On Success it deserializes and keeps the cookie; otherwise the body goes to
 * SetErrors.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;
using JalvaRia.Common;

namespace Infrastructure.RESTModel.DV
{
    class TESTAuthenticateUserRequest : BaseRequest
    {
        IVault _theChannel;
        string _accountname;
        string _password;

        public UserAuth UserAuth { get; private set; }

        public TESTAuthenticateUserRequest(ref IVault channel, string accountname, string password)
            : base("TESTAuthenticateUser")
        {
            _theChannel = channel;
            _accountname = accountname;
            _password = password;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.TESTAuthenticateUser(_accountname, _password);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (response.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(UserAuth));
                // This reply is XML, whereas the refresh path on the auth channel reads JSON, and
                // UserAuth stays null unless the status is Success.
                UserAuth = (UserAuth)serializer.Deserialize(_stream);
                SetCookie(ref response);
            }
            else
            {
                SetErrors(ref _stream, response.StatusCode);
            }
        }
    }
}

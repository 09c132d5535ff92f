/*
 * Fetches one repository's details for a user and exposes the parsed XML reply as Repository. The
 * HTTP status is read from the current operation context right after the channel call. On Success
 * the body is deserialized and the cookie kept; otherwise the body goes to SetErrors.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;

namespace Infrastructure.RESTModel.DV
{
    class GetRepositoryDetailsRequest : BaseRequest
    {
        IVault _theChannel;
        string _useruid;
        string _repositoryname;

        public Repository Repository { get; private set; }

        public GetRepositoryDetailsRequest(ref IVault channel, string useruid, string repositoryname)
            : base("GetRepositoryDetails")
        {
            _theChannel = channel;
            _useruid = useruid;
            _repositoryname = repositoryname;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.GetRepositoryDetails(_useruid, _repositoryname);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (response.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Repository));
                // Repository is set only on Success, so a null Repository means the request did
                // not succeed.
                Repository = (Repository)serializer.Deserialize(_stream);
                SetCookie(ref response);
            }
            else
            {
                SetErrors(ref _stream, response.StatusCode);
            }

        }
    }
}

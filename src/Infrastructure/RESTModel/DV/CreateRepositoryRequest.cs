/*
 * Creates a repository for a user through the vault channel and exposes the parsed XML reply as
 * Repository. MakeRequest sends the call and reads the reply's HTTP status from the current
 * operation context. On Success it deserializes the body and keeps the cookie; any other status
 * sends the body to SetErrors.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;
using System.Net;

namespace Infrastructure.RESTModel.DV
{
    class CreateRepositoryRequest : BaseRequest
    {
        IVault _theChannel;
        string _useruid;
        string _repositoryname;

        public Repository Repository { get; private set; }

        /// <summary>
        /// Created is handed to the base together with the operation name.
        /// </summary>
        public CreateRepositoryRequest(ref IVault channel, string useruid, string repositoryname)
            : base("CreateRepository", HttpStatusCode.Created)
        {
            _theChannel = channel;
            _useruid = useruid;
            _repositoryname = repositoryname;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.CreateRepository(_useruid, _repositoryname);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            // Only Success is accepted here, whereas the folder request also takes 200 OK;
            // otherwise Repository stays null.
            if (response.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Repository));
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

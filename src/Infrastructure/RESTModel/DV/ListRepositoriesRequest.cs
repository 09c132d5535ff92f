/*
 * Lists a user's repositories through the vault channel and exposes them as RepositoryCollection
 * after parsing the XML reply. After the call, the HTTP status is read from the current operation
 * context. Success leads to deserializing the body and keeping the cookie; anything else goes to
 * SetErrors with the body.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;

namespace Infrastructure.RESTModel.DV
{
    class ListRepositoriesRequest : BaseRequest
    {
        IVault _theChannel;
        string _useruid;

        public RepositoryCollection RepositoryCollection { get; private set; }

        /// <summary>
        /// The channel is taken by ref, but only its current value is stored in the field.
        /// </summary>
        public ListRepositoriesRequest(ref IVault channel, string useruid)
            : base("ListRepositories")
        {
            _theChannel = channel;
            _useruid = useruid;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.ListRepositories(_useruid);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (response.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(RepositoryCollection));
                // RepositoryCollection stays null unless the status was Success.
                RepositoryCollection = (RepositoryCollection)serializer.Deserialize(_stream);
                SetCookie(ref response);
            }
            else
            {
                SetErrors(ref _stream, response.StatusCode);
            }

        }
    }
}

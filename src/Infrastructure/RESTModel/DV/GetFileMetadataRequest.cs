/*
 * Reads the metadata of one file as a VaultFile through the vault channel, optionally including
 * deleted entries. MakeRequest sends the call and reads the HTTP status of its reply from the
 * current operation context. On Success it deserializes the XML body into File and keeps the
 * cookie; otherwise the body goes to SetErrors.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;

namespace Infrastructure.RESTModel.DV
{
    class GetFileMetadataRequest : BaseRequest
    {
        IVault _theChannel;
        string _useruid;
        string _repositoryname;
        string _path;
        bool _showdeleted;

        public VaultFile File { get; private set; }

        public GetFileMetadataRequest(ref IVault channel, string useruid, string repositoryname, string path, bool showdeleted)
            : base("GetFileMetadata")
        {
            _theChannel = channel;

            _useruid = useruid;
            _repositoryname = repositoryname;
            _path = path;
            _showdeleted = showdeleted;
        }

        protected override void MakeRequest()
        {
            // The bool is sent as the lower-case text "true" or "false", because the channel takes
            // a string here.
            _stream = _theChannel.GetFileMetadata(_useruid, _repositoryname, _path, _showdeleted ? "true" : "false");

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (response.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(VaultFile));
                // File stays null when the status is not Success.
                File = (VaultFile)serializer.Deserialize(_stream);
                SetCookie(ref response);
            }
            else
            {
                SetErrors(ref _stream, response.StatusCode);
            }
        }
    }
}

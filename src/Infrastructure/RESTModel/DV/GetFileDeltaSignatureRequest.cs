/*
 * Fetches Checksums for a file at a path, given a checksum string, and exposes them after parsing
 * the XML reply. The flow matches the other requests: call the channel, then read the reply status
 * from the current operation context. On Success it deserializes and keeps the cookie; otherwise
 * it passes the body to SetErrors.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;

namespace Infrastructure.RESTModel.DV
{
    class GetFileDeltaSignatureRequest : BaseRequest
    {
        IVault _theChannel;
        string _useruid;
        string _repositoryname;
        string _path;
        string _checksum;

        public Checksums Checksums { get; private set; }

        public GetFileDeltaSignatureRequest(ref IVault channel, string useruid, string repositoryname, string path, string checksum)
            : base("GetFileDeltaSignature")
        {
            _theChannel = channel;

            _useruid = useruid;
            _repositoryname = repositoryname;
            _path = path;
            _checksum = checksum;
        }

        protected override void MakeRequest()
        {
            // The checksum string is passed as given, and nothing here checks it for null or
            // format.
            _stream = _theChannel.GetFileDeltaSignature(_useruid, _repositoryname, _path, _checksum);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (response.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Checksums));
                // Malformed XML makes Deserialize throw InvalidOperationException before SetCookie
                // runs.
                Checksums = (Checksums)serializer.Deserialize(_stream);
                SetCookie(ref response);
            }
            else
            {
                SetErrors(ref _stream, response.StatusCode);
            }
        }
    }
}

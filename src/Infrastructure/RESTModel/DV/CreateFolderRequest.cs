/*
 * Asks the vault to create a folder and, on a success status, parses the XML reply into Folder.
 * The constructor only stores arguments. MakeRequest makes the call and reads the HTTP status from
 * the current operation context. It then either deserializes the body and takes the cookie, or
 * passes the body to SetErrors.
 */
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using Infrastructure.SubstrateModel;
using System.Xml.Serialization;
using System.Net;

namespace Infrastructure.RESTModel.DV
{
    class CreateFolderRequest : BaseRequest
    {
        IVault _theChannel;
        string _userUid;
        string _repositoryname;
        string _folderPath;
        string _folderName;

        public VaultFolder Folder { get; private set; }

        /// <summary>
        /// Created goes to the base along with the operation name.
        /// </summary>
        public CreateFolderRequest(ref IVault channel, string userUid, string repositoryname, string folderPath, string folderName)
            : base("CreateFolder", HttpStatusCode.Created)
        {
            _theChannel = channel;

            _userUid = userUid;
            _repositoryname = repositoryname;
            _folderPath = folderPath;
            _folderName = folderName;
        }

        protected override void MakeRequest()
        {
            // The name is passed before the path, the reverse of the constructor's order.
            _stream = _theChannel.CreateFolder(_userUid, _repositoryname, _folderName, _folderPath);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            // Both Success and 200 OK count here, so either status yields a parsed Folder.
            if (response.StatusCode == Success || response.StatusCode == HttpStatusCode.OK)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(VaultFolder));
                Folder = (VaultFolder)serializer.Deserialize(_stream);
                SetCookie(ref response);
            }
            else
            {
                SetErrors(ref _stream, response.StatusCode);
            }
        }
    }
}

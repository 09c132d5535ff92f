/*
 * Asks the vault to copy a file within a user's repository from a source path to a destination
 * path. On the expected status it deserialises the XML reply into the VaultFile exposed as File
 * and keeps the cookie; any other status goes to SetErrors along with the reply stream.
 */
using System.IO;
using System.Xml.Serialization;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace Infrastructure.RESTModel.DV
{
    class CopyFileRequest : BaseRequest
    {
        private IVault _theChannel;

        private string _useruid;
        private string _repositoryname;
        private string _sourcepath;
        private string _destinationpath;

        /// <summary>
        /// Null unless the copy reply carried the Success status.
        /// </summary>
        public VaultFile File
        {
            get;
            private set;
        }

        public CopyFileRequest(ref IVault channel, string useruid, string repositoryname, string sourcepath, string destinationpath)
            :base("CopyFile")
        {
            _theChannel = channel;
            _useruid = useruid;
            _repositoryname = repositoryname;
            _sourcepath = sourcepath;
            _destinationpath = destinationpath;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.CopyFile(_useruid, _repositoryname, _sourcepath, _destinationpath);
            HttpResponseMessageProperty responseMessageProperty = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            // Success is OK here, from the one-argument base constructor, so any other code,
            // including other 2xx codes, is handled as a failure.
            if (responseMessageProperty.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(VaultFile));
                File = (VaultFile)serializer.Deserialize(_stream);
                SetCookie(ref responseMessageProperty);
            }
            else
            {
                SetErrors(ref _stream, responseMessageProperty.StatusCode);
            }
        }
    }
}

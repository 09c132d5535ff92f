/*
 * Lists a folder, optionally at a given version and with deleted entries, and parses the XML reply
 * into Folder. Paging and sort order are passed straight through as strings. MakeRequest calls the
 * channel and reads the reply's HTTP status from the current operation context. On Success it
 * deserializes and keeps the cookie; otherwise it sends the body to SetErrors.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;

namespace Infrastructure.RESTModel.DV
{
    class GetFolderRequest : BaseRequest
    {
        IVault _theChannel;
        string _useruid;
        string _repositoryname;
        string _path;
        string _versionuid;
        bool _showdeleted;
        string _sort;
        string _start;
        string _count;

        public VaultFolder Folder { get; private set; }

        public GetFolderRequest(ref IVault channel, string useruid, string repositoryname, string path, string versionuid, bool showdeleted, string sort, string start, string count)
            : base("GetFolder")
        {
            _theChannel = channel;

            _useruid = useruid;
            _repositoryname = repositoryname;
            _path = path;
            _versionuid = versionuid;
            _showdeleted = showdeleted;
            _sort = sort;
            _start = start;
            _count = count;
        }

        protected override void MakeRequest()
        {
            // An empty version uid becomes null, so "" and null send the same value. Sort, start
            // and count pass unchanged, and the bool becomes "true" or "false".
            _stream = _theChannel.GetFolder(_useruid, _repositoryname, _path, string.IsNullOrEmpty(_versionuid) ? null : _versionuid, _showdeleted ? "true" : "false", _sort, _start, _count);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (response.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(VaultFolder));
                // Folder stays null on failure.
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

/*
 * Deletes a folder, optionally permanently, through the vault channel and returns no data. After
 * the call the HTTP status is read from the current operation context. On Success the cookie is
 * kept; otherwise the reply stream is given to SetErrors.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace Infrastructure.RESTModel.DV
{
    class DeleteFolderRequest : BaseRequest
    {
        IVault _theChannel;
        string _userUid;
        string _repositoryname;
        string _path;
        bool _permanently;

        public DeleteFolderRequest(ref IVault channel, string userUid, string repositoryname, string path, bool permanently)
            : base("DeleteFolder")
        {
            _theChannel = channel;
            _userUid = userUid;
            _repositoryname = repositoryname;
            _path = path;
            _permanently = permanently;
        }

        protected override void MakeRequest()
        {
            // The path comes before the flag here, whereas the file deletion call takes the flag
            // first.
            _stream = _theChannel.DeleteFolder(_userUid, _repositoryname, _path, _permanently);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];
            
            // Only Success counts, so any other status, including other 2xx codes, goes down the
            // error path.
            if (response.StatusCode == Success)
            {
                SetCookie(ref response);
            }
            else
            {
                SetErrors(ref _stream, response.StatusCode);
            }
        }
    }
}

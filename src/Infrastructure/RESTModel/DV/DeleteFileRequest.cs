/*
 * Deletes a file, optionally permanently, through the vault channel. The reply body is never
 * parsed on success, and only the cookie is taken. On any other status the returned stream goes to
 * SetErrors, so error details come from the body.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace Infrastructure.RESTModel.DV
{
    class DeleteFileRequest : BaseRequest
    {
        IVault _theChannel;
        string _userUid;
        string _repositoryname;
        string _path;
        bool _permanently;

        public DeleteFileRequest(ref IVault channel, string userUid, string repositoryname, string path, bool permanently)
            : base("DeleteFile")
        {
            _theChannel = channel;
            _userUid = userUid;
            _repositoryname = repositoryname;
            _path = path;
            _permanently = permanently;
        }

        protected override void MakeRequest()
        {
            // The flag comes before the path in this call, unlike the constructor's order.
            _stream = _theChannel.DeleteFile(_userUid, _repositoryname, _permanently, _path);
            
            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            // There is no result object, so success only takes the cookie from the reply.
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

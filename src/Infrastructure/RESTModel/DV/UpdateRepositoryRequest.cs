/*
 * Renames a repository for a user through the vault channel, and no result is parsed from the
 * reply. After the call the HTTP status comes from the current operation context. Success keeps
 * the cookie, and anything else sends the body to SetErrors.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;

namespace Infrastructure.RESTModel.DV
{
    class UpdateRepositoryRequest : BaseRequest
    {
        IVault _theChannel;
        string _useruid;
        string _repositoryname;
        string _newrepositoryname;

        public UpdateRepositoryRequest(ref IVault channel, string useruid, string repositoryname, string newrepositoryname) : base("UpdateRepository")
        {
            _theChannel = channel;
            _useruid = useruid;
            _repositoryname = repositoryname;
            _newrepositoryname = newrepositoryname;
        }

        protected override void MakeRequest()
        {
            // The current name comes before the new name, matching the constructor's order.
            _stream = _theChannel.UpdateRepository(_useruid, _repositoryname, _newrepositoryname);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            // Only Success counts as done, and nothing here confirms the new name locally.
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

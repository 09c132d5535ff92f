/*
 * Ends a session through the auth channel, keyed by lcid. The base receives 204 No Content along
 * with the operation name. The reply status is stored in StatusCode and the branch is taken on
 * Succeeded. On success the cookie is kept; otherwise SetErrors runs.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.IO;
using System.Net;

namespace Infrastructure.RESTModel.DV
{
    public class SessionDeleteRequest : BaseRequest
    {
        IAuth _theChannel;
        string _lcid;
        string _accessToken;

        public SessionDeleteRequest(string lcid, string accessToken, ref IAuth channel) : base("SessionDelete", HttpStatusCode.NoContent)
        {
            _lcid = lcid;
            _accessToken = accessToken;
            _theChannel = channel;
        }

        protected override void MakeRequest()
        {
            Stream response = _theChannel.SessionDelete(_lcid);

            // Get out of band data
            HttpResponseMessageProperty outOfBandResponse = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            // The status is recorded in StatusCode, and this request then branches on Succeeded
            // instead of comparing with Success directly.
            StatusCode = outOfBandResponse.StatusCode;

            if (Succeeded)
            {
                SetCookie(ref outOfBandResponse);
            }
            else
            {
                SetErrors(ref _stream, outOfBandResponse.StatusCode);
            }
        }
    }
}

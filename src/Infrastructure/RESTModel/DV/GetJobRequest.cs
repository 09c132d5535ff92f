/*
 * Fetches a job by its uid for a user and exposes it as Job after parsing the XML reply.
 * MakeRequest calls the channel, then reads the reply's HTTP status from the current operation
 * context. On Success it deserializes and keeps the cookie; otherwise it passes the body to
 * SetErrors.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;

namespace Infrastructure.RESTModel.DV
{
    class GetJobRequest : BaseRequest
    {
        IVault _theChannel;
        string _useruid;
        string _uid;

        public Job Job { get; private set; }

        public GetJobRequest(ref IVault channel, string useruid, string uid)
            : base("GetJob")
        {
            _theChannel = channel;

            _useruid = useruid;
            _uid = uid;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.GetJob(_useruid, _uid);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (response.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Job));
                // Job stays null when the status is not Success.
                Job = (Job)serializer.Deserialize(_stream);
                SetCookie(ref response);
            }
            else
            {
                SetErrors(ref _stream, response.StatusCode);
            }
        }
    }
}

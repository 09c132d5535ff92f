/*
 * Fetches usage figures through the vault channel, keyed only by lcid, and exposes them as Usage
 * after parsing the XML reply. Unlike most requests here, the success branch takes no cookie. Any
 * other status sends the body to SetErrors.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;

namespace Infrastructure.RESTModel.DV
{
    public class GetUserUsageRequest : BaseRequest
    {
        IVault _theChannel;
        string _lcid;

        public Usage Usage { get; private set; }

        public GetUserUsageRequest(ref IVault channel, string lcid)
            : base("GetUserUsage")
        {
            _theChannel = channel;
            _lcid = lcid;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.GetUserUsage(_lcid);

            // The status comes from the current operation context, not from the returned stream.
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (response.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Usage));
                Usage = (Usage)serializer.Deserialize(_stream);
            }
            else
            {
                SetErrors(ref _stream, response.StatusCode);
            }

        }
    }
}

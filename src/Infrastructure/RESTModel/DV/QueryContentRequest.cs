/*
 * Looks up stored content by checksum for a user: MakeRequest calls IVault.QueryContent. On the OK
 * status it deserialises the XML reply into Contents and keeps the Set-Cookie value; any other
 * status is recorded through SetErrors.
 */
using System.Xml.Serialization;

using System.ServiceModel;
using System.ServiceModel.Channels;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;


namespace Infrastructure.RESTModel.DV
{
    class QueryContentRequest : BaseRequest
    {
        private IVault _theChannel;

        private string _userUid;
        /// <summary>
        /// Sent as given; no encoding or format check happens here.
        /// </summary>
        private string _checksum;

        public Contents Contents
        {
            get;
            private set;
        }

        public QueryContentRequest(ref IVault channel, string userUid, string checksum)
            :base("QueryContent")
        {
            _theChannel = channel;
            _userUid = userUid;
            _checksum = checksum;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.QueryContent(_userUid, _checksum);
            HttpResponseMessageProperty responseMessageProperty = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            // An empty or malformed body on OK makes XmlSerializer.Deserialize throw, and that
            // exception leaves Execute.
            if (responseMessageProperty.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Contents));
                Contents = (Contents)serializer.Deserialize(_stream);
                SetCookie(ref responseMessageProperty);
            }
            else
            {
                SetErrors(ref _stream, responseMessageProperty.StatusCode);
            }
        }
    }
}

/*
 * Sends a challenge response for a user: MakeRequest passes the caller's body stream to
 * IVault.ChallengeResponse and checks the HTTP status taken from the current OperationContext. On
 * success it deserialises the XML reply into Contents and keeps the cookie; otherwise it hands the
 * status to SetErrors.
 */
using System.IO;
using System.Xml.Serialization;

using System.ServiceModel;
using System.ServiceModel.Channels;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;


namespace Infrastructure.RESTModel.DV
{
    class ContentChallengeResponseRequest : BaseRequest
    {
        private IVault _theChannel;

        private string _userUid;
        /// <summary>
        /// Supplied by the caller; Dispose closes only what _stream holds, not this stream.
        /// </summary>
        private Stream _bodyData;

        public Contents Contents
        {
            get;
            private set;
        }

        public ContentChallengeResponseRequest(ref IVault channel, string userUid, Stream bodyData)
            : base("ChallengeResponse")
        {
            _theChannel = channel;
            _userUid = userUid;
            _bodyData = bodyData;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.ChallengeResponse(_userUid, _bodyData);
            // Reads the reply status from the context that the caller's OperationContextScope
            // provides around Execute.
            HttpResponseMessageProperty responseMessageProperty = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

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

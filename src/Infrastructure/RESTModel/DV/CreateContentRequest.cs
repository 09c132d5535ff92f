/*
 * Uploads a content block: MakeRequest rewinds the caller's memory stream to a start offset and
 * sends it to IVault.CreateContent with the checksum, size and chunk flag. It records the bytes
 * consumed in the upload statistics. A Created reply is deserialised into ContentToken and its
 * cookie kept; any other status goes to SetErrors.
 */
using System.IO;
using System.Net;
using System.Xml.Serialization;

using System.ServiceModel;
using System.ServiceModel.Channels;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;


namespace Infrastructure.RESTModel.DV
{
    class CreateContentRequest : BaseRequest
    {
        private IVault _theChannel;

        private string _useruid;
        private string _checksum;
        private string _size;
        private MemoryStream _memorystream;
        /// <summary>
        /// Offset the upload starts from; seeking to it on each Execute lets a retry resend the
        /// same bytes.
        /// </summary>
        private int _resetPos;
        private bool _chunked;

        public ContentToken ContentToken
        {
            get;
            private set;
        }

        public CreateContentRequest(ref IVault channel, string useruid, string checksum, string size, ref MemoryStream memorystream, int resetPos, bool chunked)
            : base("CreateContent", HttpStatusCode.Created)
        {
            _theChannel = channel;
            _useruid = useruid;
            _checksum = checksum;
            _size = size;
            _memorystream = memorystream;
            _resetPos = resetPos;
            _chunked = chunked;
        }

        protected override void MakeRequest()
        {
            AggregatedIoStats.Uploads.BeginOperation();

            _memorystream.Seek(_resetPos, SeekOrigin.Begin);

            _stream = _theChannel.CreateContent(_useruid, _checksum, _size, _chunked, _memorystream);

            // Bytes counted are how far the call moved the stream: with resetPos 1024 and position
            // 5120 afterwards, 4096 are recorded.
            AggregatedIoStats.Uploads.CommitOperation(_memorystream.Position - _resetPos);

            HttpResponseMessageProperty responseMessageProperty = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            // Success is Created here, set through the base constructor call.
            if (responseMessageProperty.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ContentToken));
                ContentToken = (ContentToken)serializer.Deserialize(_stream);
                SetCookie(ref responseMessageProperty);
            }
            else
            {
                SetErrors(ref _stream, responseMessageProperty.StatusCode);
            }
        }
    }
}

/*
 * Creates a file in a repository by sending a source stream through IVault.CreateFile with a fixed
 * "true" argument. MakeRequest accepts Created, OK or Accepted. For Accepted it deserialises the
 * XML reply as a Job, and for the other two as a FilesCollection; the object goes into Result and
 * the cookie is kept. Other statuses go to SetErrors.
 */
using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;


namespace Infrastructure.RESTModel.DV
{
    class CreateFileRequest : BaseRequest
    {
        private IVault _theChannel;
        private WebOperationContext _context;

        private string _useruid;
        private string _repositoryname;
        private Stream _streamRequest;
        private int _resetPos;

        /// <summary>
        /// Typed Object because it holds either a Job or a FilesCollection; callers must test which
        /// one it is.
        /// </summary>
        public Object Result
        {
            get;
            private set;
        }

        public CreateFileRequest(ref IVault channel, ref WebOperationContext context, string useruid, string repositoryname, Stream streamSource, int resetPos)
            : base("CreateFile", HttpStatusCode.Created)
        {
            _theChannel = channel;
            _context = context;
            _useruid = useruid;
            _repositoryname = repositoryname;
            _streamRequest = streamSource;
            _resetPos = resetPos;
        }

        protected override void MakeRequest()
        {
            // Rewinding to the start offset on every Execute makes a retried attempt resend the
            // stream from the same point.
            _streamRequest.Seek(_resetPos, SeekOrigin.Begin);

            _stream = _theChannel.CreateFile(_useruid, _repositoryname, "true", _streamRequest);
            HttpResponseMessageProperty responseMessageProperty = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (responseMessageProperty.StatusCode == Success || responseMessageProperty.StatusCode == HttpStatusCode.OK || responseMessageProperty.StatusCode == HttpStatusCode.Accepted)
            {
                XmlSerializer serializer;

                // Accepted is told apart from OK and Created because only that status is read as a
                // Job body.
                if (responseMessageProperty.StatusCode == HttpStatusCode.Accepted)
                {
                    serializer = new XmlSerializer(typeof(Job));
                }
                else
                {
                    serializer = new XmlSerializer(typeof(FilesCollection));
                }

                Result = serializer.Deserialize(_stream);
                SetCookie(ref responseMessageProperty);
            }
            else
            {
                SetErrors(ref _stream, responseMessageProperty.StatusCode);
            }
        }
    }
}

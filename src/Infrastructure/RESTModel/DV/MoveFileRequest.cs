/*
 * Moves a file from a source path to a destination path and parses the reply into whatever type
 * the caller names. Because that type is chosen at run time, Result is an object that the caller
 * must cast. The usual flow follows: the channel call, then the HTTP status from the current
 * operation context. On Success it deserializes and keeps the cookie; on anything else it calls
 * SetErrors.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static JalvaRia.Common.Log;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;

namespace Infrastructure.RESTModel.DV
{
    class MoveFileRequest : BaseRequest
    {
        IVault _theChannel;
        Type _type;
        string _userUid;
        string _repositoryname;
        string _source;
        string _dest;

        public object Result { get; private set; }

        public MoveFileRequest(ref IVault channel, Type type, string userUid, string repositoryname, string source, string dest)
            : base("MoveFile")
        {
            _theChannel = channel;
            _type = type;
            _userUid = userUid;
            _repositoryname = repositoryname;
            _source = source;
            _dest = dest;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.MoveFile(_userUid, _repositoryname, _source, _dest);

            // Get out of band data
            HttpResponseMessageProperty response = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            if (response.StatusCode == Success)
            {
                // The serializer is built per call from _type, and a null type makes the
                // XmlSerializer constructor throw ArgumentNullException.
                XmlSerializer serializer = new XmlSerializer(_type);
                Result = serializer.Deserialize(_stream);
                SetCookie(ref response);
            }
            else
            {
                SetErrors(ref _stream, response.StatusCode);
            }
        }
    }
}

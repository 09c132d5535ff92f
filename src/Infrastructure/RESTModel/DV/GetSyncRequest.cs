/*
 * Fetches the sync listing of a user's repository: MakeRequest calls IVault.GetSync and reads the
 * reply status from the current OperationContext. When the status equals OK it deserialises the
 * XML into a VaultFolder exposed as Sync and keeps the cookie; other statuses go to SetErrors.
 */
using System;
using System.Xml.Serialization;

using System.ServiceModel;
using System.ServiceModel.Channels;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;



namespace Infrastructure.RESTModel.DV
{
    public class GetSyncRequest : BaseRequest
    {
        private IVault _theChannel;

        private string _useruid;
        private string _repositoryname;
        private DateTime _modifiedSince;

        /// <summary>
        /// Null until a call returns the Success status; a failed call leaves it null.
        /// </summary>
        public VaultFolder Sync
        {
            get;
            private set;
        }

        public GetSyncRequest(ref IVault channel, string useruid, string repositoryname, DateTime modifiedSince)
            :base("GetSync")
        {
            _theChannel = channel;
            _useruid = useruid;
            _repositoryname = repositoryname;
            _modifiedSince = modifiedSince;
        }

        protected override void MakeRequest()
        {
            _stream = _theChannel.GetSync(_useruid, _repositoryname);
            HttpResponseMessageProperty responseMessageProperty = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

            // Deserialising straight from _stream leaves it open; Dispose closes it once the
            // caller is done.
            if (responseMessageProperty.StatusCode == Success)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(VaultFolder));
                Sync = (VaultFolder)serializer.Deserialize(_stream);
                SetCookie(ref responseMessageProperty);
            }
            else
            {
                SetErrors(ref _stream, responseMessageProperty.StatusCode);
            }
        }
    }
}

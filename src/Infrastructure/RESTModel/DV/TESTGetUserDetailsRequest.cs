/*
 * Asks the vault channel for user details by account name and checks the reply's HTTP status. A
 * successful reply is deserialized from XML into User and its cookie is kept, while a failure
 * routes the stream and status to SetErrors.
 */
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Xml.Serialization;

namespace Infrastructure.RESTModel.DV
{
	internal class TESTGetUserDetailsRequest : BaseRequest
	{
		private IVault _theChannel;
		private string _accountname;

		public VaultUser User {get;private set;}

		public TESTGetUserDetailsRequest(ref IVault channel, string accountname) : base("TESTGetUserDetails")
		{
			_theChannel = channel;
			_accountname = accountname;
		}

		protected override void MakeRequest()
		{
			_stream = _theChannel.TESTGetUserDetails(_accountname);

	    	var response = (System.ServiceModel.Channels.HttpResponseMessageProperty)System.ServiceModel.OperationContext.Current.IncomingMessageProperties[System.ServiceModel.Channels.HttpResponseMessageProperty.Name];
			if (response.StatusCode == Success)
			{
	            var serializer = new XmlSerializer(typeof(VaultUser));
				// The stream must hold XML for VaultUser; if the content cannot be read that way,
				// Deserialize throws InvalidOperationException.
				User = (VaultUser)serializer.Deserialize(_stream);

				SetCookie(ref response);
			}
			else
			{
				SetErrors(ref _stream, response.StatusCode);
			}
		}
	}
}

/*
 * Requests a user profile over the vault channel and checks the reply's HTTP status. When it
 * matches Success, the returned XML is deserialized into User and the response cookie is stored;
 * any other status hands the stream and code to SetErrors, leaving User unset.
 */
using System.Xml.Serialization;

using JalvaRia.SyncDrive.Domain.RESTModel;

namespace Infrastructure.RESTModel.DV
{
	internal class GetUserProfileRequest : BaseRequest
	{
		private IVault _theChannel;
		private string _account;

		public VaultUser User {get;private set;}

		public GetUserProfileRequest(ref IVault channel, string account) : base("GetUserProfile")
		{
			_theChannel = channel;
			_account = account;
		}

		protected override void MakeRequest()
		{
			_stream = _theChannel.GetUserProfile(_account);

	    	// The status is read from the current operation context's incoming message properties,
	    	// so this step must follow the channel call.
	    	var response = (System.ServiceModel.Channels.HttpResponseMessageProperty)System.ServiceModel.OperationContext.Current.IncomingMessageProperties[System.ServiceModel.Channels.HttpResponseMessageProperty.Name];
			if (response.StatusCode == Success)
			{
	            var serializer = new XmlSerializer(typeof(VaultUser));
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

/*
 * Fetches a file's content as a stream through the vault channel, then checks the HTTP status of
 * the reply. On success the response cookie is kept; otherwise the stream and status code go to
 * the base class's error handling. Callers read the result through Stream.
 */
using System.IO;

using JalvaRia.SyncDrive.Domain.RESTModel;

namespace Infrastructure.RESTModel.DV
{
	internal class GetFileContentRequest : BaseRequest
	{
		private IVault _theChannel;
		private string _useruid;
		private string _repositoryname;
		private string _path;
		private string _versionuid;
		
		public Stream Stream {get{return _stream;}}
		
		public GetFileContentRequest(ref IVault channel, string useruid, string repositoryname, string path, string versionuid) : base("GetFileContent")
		{
			_theChannel = channel;
			_useruid = useruid;
			_repositoryname = repositoryname;
			_path = path;
			_versionuid = versionuid;
		}
		
		protected override void MakeRequest()
		{
			// An empty or null version uid is sent as null.
			_stream = _theChannel.GetFileContent(_useruid, _repositoryname, _path, string.IsNullOrEmpty(_versionuid) ? null : _versionuid);

	    	var response = (System.ServiceModel.Channels.HttpResponseMessageProperty)System.ServiceModel.OperationContext.Current.IncomingMessageProperties[System.ServiceModel.Channels.HttpResponseMessageProperty.Name];

			if (response.StatusCode == Success)
			{
				SetCookie(ref response);
			}
			else
			{
				SetErrors(ref _stream, response.StatusCode);
			}
		}
	}
}

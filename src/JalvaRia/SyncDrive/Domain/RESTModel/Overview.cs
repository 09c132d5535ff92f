using System;
using System.Xml.Serialization;
using System.Xml;
using System.IO;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
	#region Session
	/// <summary>
	/// Session
	/// </summary>
	[XmlRoot("session", Namespace="http://vault.example/ns/1.0")]
	public class Session
	{
		#region Properties
		/// <summary>
		/// Gets/Sets the Session Uid
		/// </summary>
		[XmlElement]
		public string uid { get; set; }
        /// <summary>
        /// Gets/Sets the Session Repository
        /// </summary>
        [XmlElement]
        public Repository repository { get; set; }

        #endregion Properties
    }
	#endregion Session 

	#region SessionCollection
	/// <summary>
	/// SessionCollection
	/// </summary>
	[XmlRoot("sessions", Namespace="http://vault.example/ns/1.0")]
	public class SessionCollection
	{
		/// <summary>
		/// Gets/Sets list of session
		/// </summary>
		[XmlElement("session")]
		public Session[] sessions { get; set; }
	}
	#endregion SessionCollection

	#region ShareAuth
	/// <summary>
	/// ShareAuth
	/// </summary>
	[XmlRoot("shareAuth", Namespace="http://vault.example/ns/1.0")]
    public class ShareAuth
	{
		#region Properties
		/// <summary>
		/// Gets/Sets the ShareAuth ShareName
		/// </summary>
		[XmlElement]
		public string shareName { get; set; }
		/// <summary>
		/// Gets/Sets the ShareAuth Token
		/// </summary>
		[XmlElement]
		public string token { get; set; }

        #endregion Properties
    }
	#endregion ShareAuth

	#region Share
	/// <summary>
	/// Domain.RESTModel.Share
	/// </summary>
	[XmlRoot("share", Namespace="http://vault.example/ns/1.0")]
    public class Share
	{
		#region Properties
		/// <summary>
		/// Gets/Sets the Share Uid
		/// </summary>
		[XmlElement]
		public string uid { get; set; }
		/// <summary>
		/// Gets/Sets the Share Description
		/// </summary>
		[XmlElement]
		public string description { get; set; }
		/// <summary>
		/// Gets/Sets the Share Repository
		/// </summary>
		[XmlElement]
		public string repository { get; set; }
		/// <summary>
		/// Gets/Sets the Share Path
		/// </summary>
		[XmlElement]
		public string path { get; set; }
		/// <summary>
		/// Gets/Sets the Share EmailAddress
		/// </summary>
		[XmlElement]
		public string emailAddress { get; set; }
		/// <summary>
		/// Gets/Sets the Share ExpirationDate
		/// </summary>
		[XmlElement]
		public string expirationDate { get; set; }

        #endregion Properties
    }
	#endregion Share

	#region ShareCollection
	/// <summary>
    /// Domain.RESTModel.ShareCollection
	/// </summary>
	[XmlRoot("shares", Namespace="http://vault.example/ns/1.0")]
    public class ShareCollection
	{
		/// <summary>
		/// Gets/Sets the List of Shares
		/// </summary>
		[XmlElement("share")]
		public Share[] shares { get; set; }
	}
	#endregion ShareCollection

	#region Repository
	/// <summary>
	/// Domain.RESTModel.Repository
	/// </summary>
	[XmlRoot("repository", Namespace="http://vault.example/ns/1.0")]
    public class Repository
	{
		#region Properties
		/// <summary>
		/// Gets/Sets the Repository Name
		/// </summary>
		[XmlElement]
		public string name { get; set; }
		/// <summary>
		/// Gets/Sets the Repository TotalUsage
		/// </summary>
		[XmlElement]
		public long totalUsage { get; set; }
		/// <summary>
		/// Gets/Sets the Repository LastModified
		/// </summary>
		[XmlElement]
		public DateTime lastModified { get; set; }

        #endregion Properties
    }
	#endregion Repository

	#region RepositoryCollection
	/// <summary>
	/// Domain.RESTModel.RepositoryCollection
	/// </summary>
	[XmlRoot("repositories", Namespace="http://vault.example/ns/1.0")]
    public class RepositoryCollection
	{
		/// <summary>
		/// Gets/Sets the List of Repositories
		/// </summary>
		[XmlElement("repository")]
		public Repository[] repositories { get; set; }
	}
	#endregion RepositoryCollection

	#region UserCollection
	/// <summary>
	/// Domain.RESTModel.UserCollection
	/// </summary>
	[XmlRoot("users", Namespace="http://vault.example/ns/1.0")]
    public class UserCollection
	{
		/// <summary>
		/// Gets/Sets the Total
		/// </summary>
		[XmlAttribute]
		public long total { get; set; }
		/// <summary>
		/// Gets/Sets the Start
		/// </summary>
		[XmlAttribute]
		public int start { get; set; }
		/// <summary>
		/// Gets/Sets the List of VaultUsers
		/// </summary>
		[XmlElement("user")]
        public VaultUser[] users { get; set; }
    }
	#endregion UserCollection

	#region VaultUser
	/// <summary>
	/// Domain.RESTModel.VaultUser
	/// </summary>
	[XmlRoot("user", Namespace = "http://vault.example/ns/1.0")]
    public class VaultUser
	{
		#region Properties
		/// <summary>
		/// Gets/Sets the Phone
		/// </summary>
		[XmlElement]
		public string phone { get; set; }
		/// <summary>
		/// Gets/Sets the Profile Email
		/// </summary>
		[XmlElement]
		public string email { get; set; }
		/// <summary>
		/// Gets/Sets the FirstName
		/// </summary>
		[XmlElement]
		public string firstName { get; set; }
		/// <summary>
		/// Gets/Sets the LastName
		/// </summary>
		[XmlElement]
		public string lastName { get; set; }
		/// <summary>
		/// Gets/Sets the Uid
		/// </summary>
		[XmlElement]
		public string uid { get; set; }
		/// <summary>
		/// Gets/Sets the AccountName
		/// </summary>
		[XmlElement]
		public string accountName { get; set; }
		/// <summary>
		/// Gets/Sets the Notification Method
		/// </summary>
		[XmlElement]
		public string notificationMethod { get; set; }
		/// <summary>
		/// Gets/Sets the AccountStatus
		/// </summary>
		[XmlElement]
		public string accountStatus { get; set; }
		/// <summary>
		/// Gets/Sets the ServiceLevel
		/// </summary>
		[XmlElement]
		public string serviceLevel { get; set; }
		/// <summary>
		/// Gets/Sets the RepositoryCount
		/// </summary>
		[XmlElement]
		public int repositoryCount { get; set; }
		/// <summary>
		/// Gets/Sets the Usage
		/// </summary>
		[XmlElement]
		public Usage usage { get; set; }

        #endregion Properties

        #region Methods
        /// <summary>
        /// Indicates whether the user is ReadOnly
        /// </summary>
        /// <returns></returns>
        public bool IsReadOnly()
        {
            // The comparison is ordinal and case-sensitive against the exact strings, so
            // "ReadOnly" or "active" do not match. A null serviceLevel or accountStatus throws
            // NullReferenceException, and if serviceLevel already differs the accountStatus
            // comparison never runs.
            return (serviceLevel.CompareTo("READONLY") == 0 &&
                     0 == accountStatus.CompareTo("Active"));
        }
        /// <summary>
        /// Indicates whether the user is ReadOnlyTeminated
        /// </summary>
        /// <returns></returns>
        public bool IsReadOnlyTeminated()
        {
            // This is the same rule as IsReadOnly but with a different service level. A user
            // counts here only while accountStatus is still exactly "Active", and a null field
            // throws.
            return (serviceLevel.CompareTo("READONLY-TERMINATED") == 0 &&
                     0 == accountStatus.CompareTo("Active"));
        }
        #endregion Methods
    }
	#endregion VaultUser

	#region Usage
	/// <summary>
	/// Domain.RESTModel.Usage 
	/// </summary>
    [Serializable()]
    [XmlRoot("usage", Namespace = "http://vault.example/ns/1.0")]
    public class Usage
	{
		#region Properties
		/// <summary>
		/// Gets/Sets Max Bytes Allowed
		/// </summary>
		[XmlElement]
		public long allowed { get; set; }
		/// <summary>
		/// Gets/Sets Total Bytes Used
		/// </summary>
		[XmlElement]
		public long total { get; set; }
		/// <summary>
		/// Gets Total Bytes Available
		/// </summary>
		public long freespace
		{
			get 
			{
				// When allowed is zero or negative the result is 0 whatever total holds, so a
				// missing or unset quota reads as no free space rather than as a negative figure.
				// When total exceeds a positive allowed the result is negative, for example
				// allowed 100, total 150 gives -50.
				return (allowed > 0) ? allowed - total : 0;
			}
		}
        #endregion Properties

        #region Methods

        /// <summary>
        /// This reads a Usage from XML bytes. It expects a root element of "usage" in the class
        /// namespace, and malformed input throws InvalidOperationException from the serializer.
        /// </summary>
        public static Usage Deserialize(byte[] data)
        {
            XmlSerializer xs = new XmlSerializer(typeof(Usage));
            XmlReaderSettings settings = new XmlReaderSettings();
            // Prohibiting DTDs and clearing the resolver means a DTD or external entity in the
            // payload is rejected instead of fetched or expanded. Both settings must be set before
            // XmlReader.Create, because the reader copies its settings when it is created.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            // The stream and reader are closed only on the success path. If Deserialize throws,
            // neither Close call runs.
            Stream ms = new MemoryStream(data);
            XmlReader reader = XmlReader.Create(ms, settings);
            Usage infoVal = (Usage)xs.Deserialize(reader);
            reader.Close();
            ms.Close();
            return infoVal;
        }

        /// <summary>
        /// The output is the serializer's default encoding of the whole object including the XML
        /// declaration. The computed freespace property has no setter, so it is not written.
        /// </summary>
        public byte[] Serialize()
        {
            XmlSerializer xs = new XmlSerializer(typeof(Usage));
            MemoryStream memStream = new MemoryStream();
            xs.Serialize(memStream, this);
            // ToArray copies only the bytes written, not the stream's whole internal buffer.
            byte[] bufRet = memStream.ToArray();
            memStream.Close();
            return bufRet;
        }
        #endregion Methods
    }
	#endregion Usage

	#region TestUserAuth
    /// <summary>
    /// This shares the root namespace with the other models but has no summary. The type's name
    /// says it is meant for the test API calls.
    /// </summary>
    [XmlRoot("userAuth", Namespace = "http://vault.example/ns/1.0")]
    public class TestUserAuth
    {
        /// <summary>
        /// User Uid
        /// </summary>
        [XmlElement]
        public string userUid { get; set; }
        /// <summary>
        /// Token
        /// </summary>
        [XmlElement]
        public string token { get; set; }
    }
	#endregion TestUserAuth

	#region Partialupload
	/// <summary>
	/// Domain.RESTModel.Partialupload
	/// </summary>
    [XmlRoot("partialupload", Namespace = "http://vault.example/ns/1.0")]
    public class Partialupload
	{
		#region Properties
		/// <summary>
		/// Gets/Sets the Uid
		/// </summary>
		[XmlElement]
		public string uid { get; set; }
		/// <summary>
        /// Gets/Sets Link 
		/// </summary>
		[XmlElement]
		public Link[] link { get; set; }

        #endregion Properties
    }
	#endregion Partialupload

	#region LINK
	/// <summary>
	/// Link
	/// </summary>
	[XmlRoot("link", Namespace="http://vault.example/ns/1.0")]
    public class Link
	{
		#region Properties
		/// <summary>
		/// Gets/Sets Rel
		/// </summary>
		[XmlAttribute]
		public string rel {get; set;}
		/// <summary>
		/// Gets/Sets Href
		/// </summary>
		[XmlAttribute]
		public string href {get; set;}
		/// <summary>
		/// Gets/Sets Range
		/// </summary>
		[XmlAttribute]
		public string range {get; set;}
		/// <summary>
		/// Gets/Sets Length
		/// </summary>
		[XmlAttribute]
		public int length {get; set;}
		/// <summary>
		/// Gets/Sets Checksum
		/// </summary>
		[XmlAttribute]
		public string checksum {get; set;}
		/// <summary>
		/// Gets/Sets Content
		/// </summary>
		[XmlText]
		public string content {get; set;}

        #endregion Properties
    }
	#endregion

	#region MiniLink
	/// <summary>
	/// MiniLink
	/// </summary>
	[XmlRoot("link", Namespace="http://vault.example/ns/1.0")]
    public class MiniLink
	{
		#region Properties
		/// <summary>
		/// Rel
		/// </summary>
		[XmlAttribute]
		public string rel {get; set;}
		/// <summary>
		/// Body
		/// </summary>
		[XmlText]
		public string body {get; set;}

        #endregion Properties
    }
	#endregion

	#region VaultUtilities
	/// <summary>
	/// VaultUtilities
	/// </summary>
    public class VaultUtilities
	{
		#region Statics
		/// <summary>
		/// EncodeAttributes for Vault Storaage
		/// </summary>
		/// <param name="fAttr"></param>
		/// <returns></returns>
		public static string EncodeAttributes(FileAttributes fAttr)
		{
			// The letters are appended in the order of the tests below, and readers of the encoded
			// string may depend on that order.
			string sRet = "";

			// Each flag is tested on its own, so the result lists every set flag in this fixed
			// order, not in bit order. For example ReadOnly | Hidden | Archive gives "RHA".
			if(FileAttributes.ReadOnly == (fAttr & FileAttributes.ReadOnly)) 
				sRet += "R";
			if(FileAttributes.Hidden == (fAttr & FileAttributes.Hidden)) 
				sRet += "H";
			if(FileAttributes.System == (fAttr & FileAttributes.System)) 
				sRet += "S";
			// Directory maps to "F", not "D", because "D" is used below for Device. Changing
			// either letter would make encoded values ambiguous with those already stored.
			if(FileAttributes.Directory == (fAttr & FileAttributes.Directory)) 
				sRet += "F";
			if(FileAttributes.Archive == (fAttr & FileAttributes.Archive)) 
				sRet += "A";
			if(FileAttributes.Device == (fAttr & FileAttributes.Device)) 
				sRet += "D";
			if(FileAttributes.Temporary == (fAttr & FileAttributes.Temporary)) 
				sRet += "T";
			// SparseFile uses "Y" and ReparsePoint uses "P" because "S" and "R" are already taken
			// by System and ReadOnly. Every flag needs its own letter so the code can be read back
			// unambiguously.
			if(FileAttributes.SparseFile == (fAttr & FileAttributes.SparseFile)) 
				sRet += "Y";
			if(FileAttributes.ReparsePoint == (fAttr & FileAttributes.ReparsePoint)) 
				sRet += "P";
			if(FileAttributes.Compressed == (fAttr & FileAttributes.Compressed)) 
				sRet += "C";
			if(FileAttributes.Offline == (fAttr & FileAttributes.Offline)) 
				sRet += "O";
			if(FileAttributes.NotContentIndexed == (fAttr & FileAttributes.NotContentIndexed)) 
				sRet += "I";
			if(FileAttributes.Encrypted == (fAttr & FileAttributes.Encrypted)) 
				sRet += "E";
			// Normal is tested the same way as the other flags, so "N" appears only when the
			// Normal bit is actually set in fAttr.
			if(FileAttributes.Normal == (fAttr & FileAttributes.Normal)) 
				sRet += "N";
 
			// If no listed flag is set, the result is the empty string, not null.
			return sRet;
		}
		#endregion Statics
	}
	#endregion VaultUtilities

    #region IVaultExtensionsProvider
    /// <summary>
    /// Event delegate defines the auth change event signature.
    /// </summary>
    public delegate void AuthChangeHandler();
    /// <summary>
    /// IVaultExtensionsProvider
    /// </summary>
    public interface IVaultExtensionsProvider
    {
        /// <summary>
        /// AuthChange event handler
        /// </summary>
        event AuthChangeHandler OnAuthChange;

        /// <summary>
        /// Create Playlist
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="playlistName"></param>
        /// <param name="type"></param>
        /// <param name="email"></param>
        /// <param name="msisdn"></param>
        /// <returns></returns>
        VaultExtensionPlaylist CreatePlaylist(string userUid, string playlistName, string type, string email, string msisdn);

        /// <summary>
        /// Get Playlists
        /// </summary>
        /// <param name="userUid"></param>
        /// <returns></returns>
        VaultExtensionPlaylists GetPlaylists(string userUid);

        /// <summary>
        /// Update Playlist
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="playlistUid"></param>
        /// <param name="playlistName"></param>
        /// <param name="type"></param>
        /// <param name="email"></param>
        /// <param name="msisdn"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        VaultExtensionPlaylist UpdatePlaylist(string userUid, string playlistUid, string playlistName, string type, string email, string msisdn, string[] items);
    }
    #endregion IVaultExtensionsProvider

    #region IVaultProvider
    /// <summary>
    /// IVaultProvider
    /// </summary>

    public interface IVaultProvider
    {
        /// <summary>
        /// This is the profile of the signed-in user, so IsReadOnly and usage are read from here.
        /// </summary>
        VaultUser User { get; }
        /// <summary>
        /// The cookie is settable so that a session can be carried between provider instances.
        /// </summary>
        string Cookie { get; set; }
        /// <summary>
        /// Chunk sizes are unsigned, so zero is the smallest value these can report.
        /// </summary>
        uint ChunkSize { get; }
        /// <summary>
        /// A file larger than this threshold goes through CreateFileChunked instead of CreateFile.
        /// </summary>
        uint ChunkThreshold { get; }

        /// <summary>
        /// AuthChange event handler
        /// </summary>
        event AuthChangeHandler OnAuthChange;

        // Close
        void CloseActiveStreams();
        /// <summary>
        /// Close is listed after CloseActiveStreams, so open downloads can be ended before the
        /// provider itself is shut down.
        /// </summary>
        void Close();

        // GetUsage
        Usage GetUsage(string lcid, bool testAuth);

        // UserInfo
        VaultUser GetUserProfile(string accountName);

        // Repositories
        Repository CreateRepository(string userUid, string repositoryname);
        Repository GetRepository(string userUid, string repositoryname);
        /// <summary>
        /// modifiedSince limits the folder tree returned to entries changed after that time.
        /// </summary>
        VaultFolder GetSync(string userUid, string repositoryname, DateTime modifiedSince);
        RepositoryCollection GetRepositories(string userUid);

        // Content
        Contents ContentChallengeResponseRequest(string userUid, Stream bodyData);
        /// <summary>
        /// The content is looked up by checksum, so a caller can learn whether the server already
        /// holds these bytes.
        /// </summary>
        Contents QueryContent(string userUid, string checksum);

        // File
        VaultFile GetFileMetadata(string userUid, string repositoryname, string filePath, string fileName, bool showdeleted);
        /// <summary>
        /// This returns object rather than a typed result and reports progress through callback, so
        /// the caller must know the concrete type to cast to.
        /// </summary>
        object CreateFileChunked(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, bool doCompress, string content, string checksum, JalvaRia.Common.IAsyncCallBack callback);
        /// <summary>
        /// existingToken lets the caller refer to an earlier partial upload. Its meaning is set by
        /// the server.
        /// </summary>
        FilesCollection CreateFile(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, bool doCompress, string content, string checksum, string existingToken);
        VaultFile CopyFile(string userUid, string repositoryname, string sourcePath, string sourceFilename, string destPath, string destFilename);
        VaultFile RenameFile(string userUid, string repositoryname, string folder, string origName, string newName);
        /// <summary>
        /// When permanently is false the file can still be listed through GetFileMetadata with
        /// showdeleted.
        /// </summary>
        void DeleteFile(string userUid, string repositoryname, string filePath, string fileName, bool permanently);
        /// <summary>
        /// version selects which revision is downloaded. The caller owns the returned Stream and
        /// must dispose it.
        /// </summary>
        Stream DownloadFile(string userUid, string repositoryname, string remoteFilePath, string remoteFileName, string version, bool doCompressed);
        /// <summary>
        /// This looks up an asynchronous job by its uid.
        /// </summary>
        Job GetJob(string userUid, string uid);

        // Folder
        VaultFolder CreateFolder(string userUid, string repositoryname, string folderPath, string folderName);
        VaultFolder RenameFolder(string userUid, string repositoryname, string origName, string newName);
        /// <summary>
        /// permanently has the same meaning here as in DeleteFile.
        /// </summary>
        void DeleteFolder(string userUid, string repositoryname, string path, bool permanently);
        /// <summary>
        /// sort and version are passed through as strings, so valid values are those the server
        /// accepts.
        /// </summary>
        VaultFolder GetFolder(string userUid, string repositoryname, string path, string sort, string version);

        // API for testing
        VaultUser TESTGetUserDetails(string accountName);
        /// <summary>
        /// This returns an auth type from another library, unlike TestUserAuth defined in this
        /// file.
        /// </summary>
        JalvaRia.Common.UserAuth TESTAuthenticateUser(string accountName, string password);
    }
    #endregion IVaultProvider
}

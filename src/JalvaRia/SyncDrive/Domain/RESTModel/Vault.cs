using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Net.Security;
using System.ServiceModel.Description;
using System.Threading;

using JalvaRia.Common;
using JalvaRia.Common.IO;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Domain.RESTModel;
using Infrastructure.RESTModel.DV;


namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    public class Vault : IVaultProvider
    {
        private IVault _vaultChannel = null;
        /// <summary>
        /// 10 MB per uploaded chunk; this is also the size of the shared _chunkBytes buffer, so a
        /// larger chunk would overflow the read.
        /// </summary>
        private const uint _chunkSize = 10 * 1024 * 1024;
        /// <summary>
        /// 1 MB, exposed through ChunkThreshold; the engines compare file sizes with it, Vault
        /// itself does not.
        /// </summary>
        private const uint _chunkThreshold = 1024 * 1024;

        private Uri _uri;
        private string _baseUrl = null;
        /// <summary>
        /// The location where the temporary gzip files get stored before upload
        /// </summary>
        private string _tempFolder = "";
        /// <summary>
        /// The cookie for this session with the Vault instance
        /// </summary>
        private string _cookie = "";
        /// <summary>
        /// For tracking open streams and closing when required before Vault.Close();
        /// </summary>
        private List<Stream> _activeStreams = new List<Stream>();
        /// <summary>
        /// Guards _activeStreams, which both upload paths and CloseActiveStreams change.
        /// </summary>
        private object _activeStreamLock = new object();
        /// <summary>
        /// Contains the logged on VaultUser
        /// </summary>
        private VaultUser _user;
        private IConfiguration _configuration;
        private WebChannelFactory<IVault> _factory;
        /// <summary>
        /// A single buffer reused for every chunk, so two uploads running at the same time on one
        /// Vault would overwrite each other's data.
        /// </summary>
        private byte[] _chunkBytes = new byte[_chunkSize];
        private IWireStatistics _statistics;
        private IRequestAuthentication _requestAuthentication;
        private ILogging Logging = null;

        private RequestFallbackHandler _fallbackHandler = null;

        #region Events
        public event AuthChangeHandler OnAuthChange;
        #endregion

        #region Properties

        /// <summary>
        /// Public read/write key for subsequent vault session requests
        /// </summary>
        public string Cookie { get { return _cookie; } set { _cookie = value; } }

        /// <summary>
        /// Public get for the current User that has been logged in
        /// </summary>
        public VaultUser User
        {
            get
            {
                return _user;
            }
        }

        public uint ChunkSize { get; private set; }

        public uint ChunkThreshold { get; private set; }
        #endregion
        /// <summary>
        /// Vault constructor - creates channels for WCF and store details
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="tempFolder"></param>
        public Vault(IConfiguration configuration, string tempFolder, string cookie, IRequestAuthentication requestAuthentication, ILogging logging, IWireStatistics statistics)
        {
            Logging = logging;
            ChunkSize = _chunkSize;
            ChunkThreshold = _chunkThreshold;
            _configuration = configuration;
            _tempFolder = tempFolder;
            _cookie = cookie;
            _requestAuthentication = requestAuthentication;
            _statistics = statistics;
            _fallbackHandler = new RequestFallbackHandler(_configuration.GetFallbackSettings());
            _fallbackHandler.Initialise();
            Open();
        }

        /// <summary>
        /// Finalizer. It closes the factory and disposes the fallback handler and the channel.
        /// </summary>
        ~Vault()
        {
            Close();
            _fallbackHandler.Dispose();
            if (_vaultChannel != null) ((IDisposable)_vaultChannel).Dispose();
        }

        /// <summary>
        /// Open the connection to the Vault server
        /// </summary>
        public void Open()
        {
            // Open does nothing while a factory exists; Close sets it back to null so that Open
            // can build a new one.
            if (_factory == null)
            {
                try
                {
                    Logging.LogInformation("VaultWCF", "Vault.Open: opening connection to Vault server on: \"" + _configuration.GetVaultUri() + "\"");                   

                    WebHttpBinding binding = null;
                    // An https URI turns on transport security; any other scheme is sent without
                    // it.
                    if (_configuration.GetVaultUri().ToLower().StartsWith("https:"))
                    {
                        binding = new WebHttpBinding(WebHttpSecurityMode.Transport);
                    }
                    else
                    {
                        binding = new WebHttpBinding();
                    }

                    binding.TransferMode = TransferMode.Streamed;
                    // 0x60000000 bytes is 1.5 GiB, the largest response the streamed binding will
                    // accept.
                    binding.MaxReceivedMessageSize = 0x60000000;
                    binding.OpenTimeout = new TimeSpan(0, 10, 0);
                    binding.SendTimeout = new TimeSpan(0, 10, 0);
                    binding.ReceiveTimeout = new TimeSpan(0, 10, 0);
                    // WCF cookie handling is switched off because the session cookie is set by
                    // hand in SetCookie and captured from request.Cookie.
                    binding.AllowCookies = false;

                    IOHelper.ConfigureProxy(ref binding);
                    
                    _uri = new Uri(_configuration.GetVaultUri());
                    _factory = new WebChannelFactory<IVault>(binding, _uri);
                    _vaultChannel = _factory.CreateChannel();

                    if (_vaultChannel != null)
                    {
                        _baseUrl = _configuration.GetVaultUri();
                        Logging.LogInformation("VaultWCF", "Connection to Vault server was established");
                    }
                    else
                    {
                        Logging.LogError("VaultWCF", "Connection to Vault server could not be established");
                    }
                }
                catch (Exception eX)
                {
                    Logging.LogError("VaultWCF", "Vault server is unreachable: " + eX.Message);
                    throw new DVConnectionException(DVConnectionException.ErrorCode.ServerUnreachable, "Vault server is unreachable: " + eX.Message, eX);
                }
            }
        }

        /// <summary>
        /// Close any open communication to the Vault server
        /// </summary>
        public void Close()
        {
            Logging.LogInformation("VaultWCF", "Vault.Close");
            if (_factory != null)
            {
                try
                {
                    // Abort is used instead of Close, so calls still in flight are dropped rather
                    // than waited for.
                    _factory.Abort();
                }
                catch (Exception cEx)
                {
                    Logging.LogDebug0("VaultWCF", "Vault.Close: communicationException caught when closing: " + cEx.Message);
                    
                }
                finally
                {
                    Logging.LogDebug0("VaultWCF", "Vault.Close: previous close attempts failed, aborting the channel");
                    _factory = null;
                }
            }
        }

        /// <summary>
        /// Get the known data set structure as per the client connection
        /// </summary>
        /// <param name="userUid">User uid whose data to retrieve</param>
        /// <param name="repositoryName">Which repository to retrieve</param>
        /// <returns>VaultFolder</returns>
        public VaultFolder GetSync(string userUid, string repositoryname,DateTime modifiedSince)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "GetSync for user: " + userUid);
                // Headers set on WebOperationContext.Current apply only to calls made inside this
                // scope, so the request has to execute before the scope is disposed.
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current, modifiedSince);

                    BaseRequest request = new GetSyncRequest(ref _vaultChannel, userUid, repositoryname, modifiedSince);

                    RequestFallbackHandler.Execute(ref request);
                    // The cookie is updated only when the request returns a new one, so the
                    // existing session stays in place otherwise. Every call below follows the same
                    // rule.
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as GetSyncRequest).Sync;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "GetSync", userUid, null, null, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Get the list of known repositories
        /// </summary>
        /// <param name="userUid">User uid who's repositories list to return</param>
        /// <returns>RepositoryCollection</returns>
        public RepositoryCollection GetRepositories(string userUid)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "GetRepositories for user: " + userUid);
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    BaseRequest request = new ListRepositoriesRequest(ref _vaultChannel, userUid);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as ListRepositoriesRequest).RepositoryCollection;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "GetRepositories", userUid, null, null, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// TEST ONLY: Delete a repository
        /// </summary>
        /// <param name="userUid">User whose repositories to delete from</param>
        /// <param name="name">Repository to delete</param>
        public void TESTDeleteRepository(string userUid, string name)
        {
            using (new OperationContextScope(_vaultChannel as IContextChannel))
            {
                // Set the Cookie and headers
                SetVaultRequestHeaders(WebOperationContext.Current);

                _vaultChannel.DeleteRepository(userUid, name);
            }
        }

        /// <summary>
        /// Create a new repository
        /// </summary>
        /// <param name="userUid">The user's uid to create the repository for</param>
        /// <param name="repositoryname">The name of the new repository</param>
        /// <returns>Repository</returns>
        public Repository CreateRepository(string userUid, string repositoryname)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "CreateRepository: " + repositoryname + " for user: " + userUid);
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    BaseRequest request = new CreateRepositoryRequest(ref _vaultChannel, userUid, repositoryname);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as CreateRepositoryRequest).Repository;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "CreateRepository", userUid, repositoryname, null, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Get the repository including repository details
        /// </summary>
        /// <param name="userUid">The user's uid whom owns the repository</param>
        /// <param name="repositoryname">The name of the repository</param>
        /// <returns>Repository</returns>
        public Repository GetRepository(string userUid, string repositoryname)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "GetRepository: " + repositoryname + " for user: " + userUid);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    BaseRequest request = new GetRepositoryDetailsRequest(ref _vaultChannel, userUid, repositoryname);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as GetRepositoryDetailsRequest).Repository;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "GetRepository", userUid, null, null, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Updates a repository
        /// </summary>
        /// <param name="userUid">The user's uid whom owns the repository</param>
        /// <param name="repositoryname">The existing name of the repository</param>
        /// <param name="new_repositoryname">The new name of the repository</param>
        public void UpdateRepository(string userUid, string repositoryname, string new_repositoryname)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", string.Format("UpdateRepository {0} for user: {1}. New repository name: {2}", repositoryname, userUid, new_repositoryname));

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    BaseRequest request = new UpdateRepositoryRequest(ref _vaultChannel, userUid, repositoryname, new_repositoryname);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "UpdateRepository", userUid, repositoryname, new_repositoryname, OnAuthChange);
            }
        }

        /// <summary>
        /// Get a list of chunk checksums
        /// </summary>
        /// <param name="userUid">The user's uid whom owns the repository</param>
        /// <param name="repositoryname">The name of the repository housing the file</param>
        /// <param name="checksum"></param>
        /// <param name="remoteFilename"></param>
        /// <returns></returns>
        public Checksums GetChecksum(String userUid, String repositoryname, String checksum, String remoteFilename, String localFilename)
        {
            BaseRequest request = null;

            try
            {
                Logging.LogDebug2("VaultWCF", String.Format("GetChecksum: user: {0}, repository: {1}, checksum: {2}, path: {3}", userUid, repositoryname, checksum, remoteFilename));

                Checksums newChecksums = new Checksums();
                newChecksums.checksum = new Checksum[1];
                newChecksums.checksum[0] = new Checksum();
                newChecksums.checksum[0].value = checksum;
                newChecksums.checksum[0].path = remoteFilename;

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    request = new GetFileDeltaSignatureRequest(ref _vaultChannel, userUid, repositoryname, remoteFilename, checksum);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as GetFileDeltaSignatureRequest).Checksums;
                }
            }
            catch (Exception eX)
            {
                // Last ditch effort to see if there is a fragment mismatch and we need to try and bring the client inline
                if (eX.InnerException is WebException)
                {
                    WebException webEx = eX.InnerException as WebException;
                    using (WebResponse resp = webEx.Response)
                    {
                        HttpWebResponse httpResp = (HttpWebResponse)resp;
                        // A 412 Precondition Failed is taken to mean a fragment check is needed.
                        // The checksums of the failed request are fed into the recalculation; any
                        // other failure, or one without a response, falls through to
                        // HandleException.
                        if (httpResp != null && httpResp.StatusCode == HttpStatusCode.PreconditionFailed)
                        {
                            using (Stream stream = resp.GetResponseStream())
                            {
                                return RecalculateChecksum(userUid, repositoryname, (request as GetFileDeltaSignatureRequest).Checksums, remoteFilename, localFilename);
                            }
                        }
                    }
                }

                IOHelper.HandleException(eX, "GetChecksum", userUid, repositoryname, remoteFilename, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Hashes the local byte range named by the server's fragment, then hashes the nonce
        /// followed by that digest, and posts the result.
        /// </summary>
        private Checksums RecalculateChecksum(String userUid, String repositoryname, Checksums sums, String remoteFilename, String localFilename)
        {
            long offset = sums.checksum[0].fragment.offset;
            int checkLength = sums.checksum[0].fragment.length;
            String checkNonce = sums.checksum[0].fragment.nonce;

            String tmpfileChecksum = _tempFolder + Guid.NewGuid().ToString();
            Stream tmpfileStream = new FileStream(tmpfileChecksum, FileMode.Create);
            Stream inStream = Utilities.OpenFile(localFilename);
            // Reads one block of checkLength bytes at the fragment offset; fewer bytes are hashed
            // if the file ends first.
            inStream.Seek(offset, SeekOrigin.Begin);
            byte[] chunk = new byte[checkLength];
            int bytesRead = inStream.Read(chunk, 0, checkLength);
            tmpfileStream.Write(chunk, 0, bytesRead);
            tmpfileStream.Close();
            inStream.Close();

            String localsum = Utilities.CalculateChecksum(tmpfileChecksum);
            // FileMode.Create truncates the temp file, so the second hash covers only the nonce
            // and digest bytes.
            tmpfileStream = new FileStream(tmpfileChecksum, FileMode.Create);

            // Need to prepend the nonce
            localsum = checkNonce + localsum;

            for (int i = 0; i < localsum.Length; i += 2)
            {
                int value = Int32.Parse(localsum.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                tmpfileStream.WriteByte(Convert.ToByte(value));
            }

            tmpfileStream.Close();

            // Recalculate for upload
            localsum = Utilities.CalculateChecksum(tmpfileChecksum);

            return PostFragmentChecksum(userUid, repositoryname, remoteFilename, sums.checksum[0].value, localsum);
        }

        /// <summary>
        /// Generate the checksum list to check against 
        /// </summary>
        /// <param name="userUid">The user's uid whom owns the repository</param>
        /// <param name="repositoryname">The name of the repository housing the file</param>
        /// <param name="fileOnServer"></param>
        /// <param name="checksum"></param>
        /// <param name="fragmentChecksum"></param>
        private Checksums PostFragmentChecksum(String userUid, String repositoryname, String fileOnServer, String checksum, String fragmentChecksum)
        {
            Stream fs = null;

            try
            {
                Logging.LogDebug2("VaultWCF", String.Format("PostFragmentChecksum: user: {0}, repository: {1}, checksum: {2}, path: {3}", userUid, repositoryname, checksum, fileOnServer));

                Checksums newChecksums = new Checksums();
                newChecksums.checksum = new Checksum[1];
                newChecksums.checksum[0] = new Checksum();
                newChecksums.checksum[0].value = checksum;
                // The fragment length is the length of the checksum string, for example 64 for a
                // SHA-256 hex digest.
                newChecksums.checksum[0].fragment = new Fragment() { checksum = fragmentChecksum, length = fragmentChecksum.Length };
                newChecksums.checksum[0].path = fileOnServer;

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    XmlSerializer deserializer = new XmlSerializer(typeof(Checksums));
                    // The deserializer reads from fs, which is never assigned in this method.
                    Checksums result = (Checksums)deserializer.Deserialize(fs);
                    this.CheckResponseCookie();
                    return result;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "PostFragmentChecksum", userUid, repositoryname, fileOnServer, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Generate a hash checksum of byte stream
        /// </summary>
        /// <param name="sumIn"></param>
        /// <param name="length"></param>
        /// <returns>String</returns>
        public static string CalculateChecksum(byte[] sumIn, int length)
        {
            // Returns the SHA-256 of the first length bytes as lowercase hex, always 64
            // characters.
            string hexString = "";

            SHA256 Sha256 = new SHA256Managed();

            byte[] out_arr = Sha256.ComputeHash(sumIn, 0, length);

            for (int i = 0; i < out_arr.Length; i++)
                hexString += out_arr[i].ToString("x2");

            // Clearing the parameter affects only the local reference; the caller's array is left
            // untouched.
            sumIn = null;

            return hexString;
        }

        /// <summary>
        /// Get a current status of the Job
        /// </summary>
        /// <param name="uid">The uid of the job to check</param>
        /// <returns></returns>
        public Job GetJob(String userUid, String uid)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", String.Format("Vault.GetJob: user: {0}", uid));

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    BaseRequest request = new GetJobRequest(ref _vaultChannel, userUid, uid);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as GetJobRequest).Job;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "GetJob", userUid, uid, "", OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Request a status of contents that will be uploaded as chunks, to give an idea of which ones already exist on the Vault
        /// </summary>
        /// <param name="userUid">The user's uid to check for - required but is ignored</param>
        /// <param name="bodyData">The list of checksums to check for</param>
        /// <returns>Contents</returns>
        public Contents ContentChallengeResponseRequest(String userUid, Stream bodyData)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", String.Format("Vault.ContentChallengeResponseRequest: user: {0}", userUid));

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    BaseRequest request = new ContentChallengeResponseRequest(ref _vaultChannel, userUid, bodyData);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as ContentChallengeResponseRequest).Contents;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "ContentChallengeResponseRequest", userUid, null, null, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Request a status of contents that will be uploaded as chunks, to give an idea of which ones already exist on the Vault
        /// </summary>
        /// <param name="userUid">The user's uid to check for - required but will be ignored</param>
        /// <param name="checksum">The checksum to check for</param>
        /// <returns>Contents</returns>
        public Contents QueryContent(String userUid, String checksum)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", String.Format("Vault.QueryContent: user: {0}, checksum: {1}", userUid, checksum));

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    BaseRequest request = new QueryContentRequest(ref _vaultChannel, userUid, checksum);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as QueryContentRequest).Contents;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "QueryContent", userUid, checksum, null, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Get the details of the file requested
        /// </summary>
        /// <param name="userUid">User whose file to retrieve</param>
        /// <param name="repositoryname">The repository to retrieve the file from</param>
        /// <param name="filePath">The path in the repository that the file is at including any folder paths</param>
        /// <param name="fileName">The name of the file</param>
        /// <param name="showdeleted">Whether to include deleted files in the response</param>
        /// <returns>VaultFile</returns>
        public VaultFile GetFileMetadata(string userUid, string repositoryname, string filePath, string fileName, bool showdeleted)
        {

            // The path is joined with "/" without checking for a trailing slash, unlike
            // DownloadFile, so a filePath ending in "/" produces a double slash.
            String path = filePath + "/" + fileName;

            try
            {
                Logging.LogDebug2("VaultWCF", String.Format("Vault.GetFileMetadata: file: {0}, repository: {1}, user: {2}", path, repositoryname, userUid));

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    BaseRequest request = new GetFileMetadataRequest(ref _vaultChannel, userUid, repositoryname, path, showdeleted);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as GetFileMetadataRequest).File;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "GetFileMetadata", userUid, repositoryname, filePath + "/" + fileName, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Move a file1 from A to B
        /// Rename a file1 on the server or change its path
        /// </summary>
        /// <param name="userUid">User to move</param>
        /// <param name="repositoryname">The name of the repository to move the file in</param>
        /// <returns>VaultFile</returns>
        public VaultFile RenameFile(String userUid, String repositoryname, String folder, String origName, String newName)
        {
            Logging.LogDebug2("VaultWCF", String.Format("Vault.RenameFile: file: {0}, repository: {1}, user: {2}", folder + origName, repositoryname, userUid));
            // Both paths are built with a "/" separator, while the log line joins folder and name
            // without one.
            return (VaultFile)Move(userUid, repositoryname, folder + "/" + origName, folder + "/" + newName, typeof(VaultFile));
        }

        /// <summary>
        /// Rename a folder on the server and also all the file names under it
        /// </summary>
        /// <param name="userUid">User to move</param>
        /// <param name="repositoryname">The name of the repository to move the file in</param>
        /// <param name="origName">The original local folder name</param>
        /// <param name="newName">The new local folder name</param>
        /// <returns>VaultFolder</returns>
        public VaultFolder RenameFolder(String userUid, String repositoryname, String origName, String newName)
        {
            Logging.LogDebug2("VaultWCF",String.Format("Vault.RenameFolder: folder: {0}, repository: {1}, user: {2}", origName, repositoryname, userUid));
            return (VaultFolder)Move(userUid, repositoryname, origName, newName, typeof(VaultFolder));
        }

        #region Helpers

        /// <summary>
        /// Internal helper function to move a file or folder
        /// </summary>
        /// <param name="userUid">User to move</param>
        /// <param name="repositoryname">The name of the repository to move the file in</param>
        /// <param name="source">The original name to move</param>
        /// <param name="dest">The destination new folder path</param>
        /// <param name="type">The type of object to return</param>
        /// <returns>object</returns>
        internal object Move(String userUid, String repositoryname, String source, String dest, Type type)
        {
            Logging.LogDebug2("VaultWCF", String.Format("Vault.Move: {0} to {1}, repository: {2}, user: {3}", source, dest, repositoryname, userUid));

            try
            {
                BaseRequest request = new MoveFileRequest(ref _vaultChannel, type, userUid, repositoryname, source, dest);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as MoveFileRequest).Result;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "Move", userUid, repositoryname, source, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Copy a file on the backend to a new location with a new filename
        /// </summary>
        /// <param name="userUid">User to move</param>
        /// <param name="repositoryname">The repository the file is in</param>
        /// <param name="sourcePath">The current path the file is in</param>
        /// <param name="sourceFilename">The current filename</param>
        /// <param name="destPath">The new path the file is in</param>
        /// <param name="destFilename">The new filename</param>
        /// <returns>VaultFile</returns>
        public VaultFile CopyFile(String userUid, String repositoryname, String sourcePath, String sourceFilename, String destPath, String destFilename)
        {

            String sourceFilepath = sourcePath + "/" + sourceFilename;
            String destFilepath = destPath + "/" + destFilename;

            Logging.LogDebug2("VaultWCF", String.Format("Vault.CopyFile: {0} to {1}, repository: {2}, user: {3}", sourceFilepath, destFilepath, repositoryname, userUid));

            try
            {
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    BaseRequest request = new CopyFileRequest(ref _vaultChannel, userUid, repositoryname, sourceFilepath, destFilepath);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as CopyFileRequest).File;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "CopyFile", userUid, repositoryname, sourceFilepath, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Delete a file on the Vault
        /// </summary>
        /// <param name="userUid">The user's uid whom owns the repository</param>
        /// <param name="repositoryname">The name of the repository housing the file</param>
        /// <param name="filePath">The path including folders of the file to remove</param>
        /// <param name="fileName">The name of the file to remove</param>
        public void DeleteFile(String userUid, String repositoryname, String filePath, String fileName, bool permanently)
        {
            String path = filePath + "/" + fileName;

            try
            {
                Logging.LogDebug2("VaultWCF", String.Format("Vault.DeleteFile: repository: {0}, user: {1}, path {2}, permanently: {3}", repositoryname, userUid, path, permanently));

                BaseRequest request = new DeleteFileRequest(ref _vaultChannel, userUid, repositoryname, path, permanently);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "DeleteFile", userUid, repositoryname, path, OnAuthChange);
            }
        }

        /// <summary>
        /// Delete a folder on the Vault - this includes all files and subfolders housed there
        /// </summary>
        /// <param name="userUid">The user's uid whom owns the repository</param>
        /// <param name="repositoryname">The name of the repository housing the file</param>
        /// <param name="path">The full path including folders of the folder to remove</param>
        public void DeleteFolder(String userUid, String repositoryname, String path, bool permanently)
        {

            Logging.LogDebug2("VaultWCF", String.Format("Vault.DeleteFolder: repository: {0}, user: {1}, path {2}, permanently: {3}", repositoryname, userUid, path, permanently));

            try
            {
                BaseRequest request = new DeleteFolderRequest(ref _vaultChannel, userUid, repositoryname, path, permanently);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "DeleteFolder", userUid, repositoryname, path, OnAuthChange);
            }
        }

        /// <summary>
        /// Get the profile of the given user and keep it as the logged on user
        /// </summary>
        /// <param name="accountName">The username to look for</param>
        /// <returns>VaultUser</returns>
        public VaultUser GetUserProfile(string accountName)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "Vault.GetUserProfile: user: " + accountName);

                BaseRequest request = new GetUserProfileRequest(ref _vaultChannel, accountName);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    RequestFallbackHandler.Execute(ref request);
                }

                // Read after the scope closes; the user is cached as the logged-on user only when
                // the request succeeds.
                if (null != request.Cookie)
                {
                    _cookie = request.Cookie;
                }
                _user = (request as GetUserProfileRequest).User;
                return _user;
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "GetUserProfile", accountName, null, null, OnAuthChange);
            }

            return null;
        }


        /// <summary>
        /// Internal helper function to Create a File XML
        /// </summary>
        private FilesCollection PrepareFileXml(String remoteFilepath, String remoteFilename, String sum, String originalChecksum, String windowsFilesystemName, FileInfo f, String content, String existingToken)
        {
            FilesCollection xmlContent = new FilesCollection();
            xmlContent.files = new VaultFile[1];

            /* Logic for deciding what to set:
            The complete flow of requests should be:
                - If it's a new file then the client should send the sum of the final file and the content token. (both set)
                - If the client is trying to send a file fragment then it should send the original file checksum in the checksum attribute so that vault can detect a conflict, and the sum of the fragment.
                - When we do conflict detection for a new file we should send everything as we do today but we should not add the .cNN to the file name.
             */
            if (originalChecksum.Length == 0)
            {
                Logging.LogDebug2("VaultWCF", String.Format("prepareFileXml: name: {0}, path: {1}, checksum: {2})", remoteFilename, remoteFilepath, sum));
                xmlContent.files[0] = new VaultFile()
                {
                    checksum = sum,
                };
            }
            else
            {
                Logging.LogDebug2("VaultWCF", String.Format("prepareFileXml: name: {0}, path: {1}, checksum: {2}, base_checksum: {3})", remoteFilename, remoteFilepath, originalChecksum, sum));
                xmlContent.files[0] = new VaultFile()
                {
                    checksum = originalChecksum,
                    baseChecksum = sum,
                };
            }
            xmlContent.files[0].size = f.Length;
            xmlContent.files[0].parentPath = remoteFilepath;
            xmlContent.files[0].contentToken = existingToken;       // We send the token if we have previously uploaded the bytes
            xmlContent.files[0].name = remoteFilename;
            xmlContent.files[0].contentType = content;              // as per vault, but for now we don't know what type and charset each file should be
            // Exactly two custom attributes are sent, in this fixed order: the Windows name and
            // the encoded file attributes.
            xmlContent.files[0].customAttributes = new Custom[2];

            Custom filesyscustom = new Custom
            {
                name = "win-name",
                value = windowsFilesystemName
            };
            xmlContent.files[0].customAttributes[0] = filesyscustom;

            Custom attrcustom = new Custom
            {
                name = "win-attributes",
                value = VaultUtilities.EncodeAttributes(f.Attributes)
            };
            xmlContent.files[0].customAttributes[1] = attrcustom;

            return xmlContent;
        }

        /// <summary>
        /// Helper function to piece together memory and file streams into a Multistream
        /// Used to flesh out a Multipart request
        /// </summary>
        private MultiStream PrepareCreateFileRequest(String remoteFilepath, String remoteFilename, String mysum, String originalChecksum, Stream deltaStream, String multipartBoundary, String windowsFilesystemName, FileInfo f, String content, String existingToken)
        {
            Logging.LogDebug2("VaultWCF", "Vault.PrepareCreateFileRequest");

            MemoryStream reqHeader = new MemoryStream();

            StreamWriter outStream = new StreamWriter(reqHeader);

            outStream.WriteLine("--{0}", multipartBoundary);
            outStream.WriteLine("Content-Disposition: form-data; name=\"files\"; filename=\"files\"");
            outStream.WriteLine("Content-Type: application/vnd.jalvaria.dv-1.3+xml");
            outStream.WriteLine("");

            XmlSerializer serializer = new XmlSerializer(typeof(FilesCollection));
            serializer.Serialize(outStream, PrepareFileXml(remoteFilepath, remoteFilename, mysum, originalChecksum, windowsFilesystemName, f, content, existingToken));

            outStream.WriteLine();
            outStream.WriteLine();
            outStream.WriteLine("--{0}", multipartBoundary);
            
            // When an existing token is supplied, no content part header is written and the file
            // stream is null, so the body carries only the file XML and the closing boundary.
            if (string.IsNullOrEmpty(existingToken)) //only write content stream if required.
            {
                if (originalChecksum.Length == 0)
                    outStream.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"", mysum, remoteFilename);
                else
                    outStream.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"patch\"", originalChecksum);

                outStream.WriteLine("Content-Type: application/vnd.jalvaria.dv-1.3+xml");
                outStream.WriteLine();

                // Only the header writer is flushed inside this branch; when a token is given, the
                // XML part stays buffered in the StreamWriter.
                outStream.Flush();
            }

            MemoryStream reqFooter = new MemoryStream();
            StreamWriter outStream2 = new StreamWriter(reqFooter);

            outStream2.WriteLine();
            outStream2.WriteLine("--{0}--", multipartBoundary);
            outStream2.Flush();

            // The parts are sent in order: the multipart header and XML, then the raw file bytes,
            // then the closing boundary.
            return new MultiStream(new Stream[]{
            reqHeader,
            deltaStream,
            reqFooter
            }, ChunkSize, windowsFilesystemName);
       }

        /// <summary>
        /// Send a new file or an updated version of an existing file to the backend this is for normal files &lt; 10MB only
        /// Files which are larger than 10MB must use CreateFileChunked
        /// </summary>
        /// <param name="userUid">The user's uid to create the file for</param>
        /// <param name="repositoryname">The name of the repository to place the new file in</param>
        /// <param name="remoteFilename">The filename of the file to upload</param>
        /// <param name="remoteFilepath">The path the file should be put into - this defaults to the repository root if not specified as per vault</param>

        /// <returns>FilesCollection</returns>
        public FilesCollection CreateFile(String userUid, String repositoryname, String remoteFilename, String remoteFilepath, String localFilePath, bool doCompress, String content, String checksum, String existingToken)
        {
            Logging.LogDebug2("VaultWCF", String.Format("Vault.Createfile: repository: {0}, user: {1}, path {2}", repositoryname, userUid, localFilePath + "/" + remoteFilename));

            FilesCollection filesUploaded = null;

            try
            {
                String localFilename = remoteFilename;
                String multipartBoundary;

                // The local path is joined with a separator, so the file name must be given
                // without a leading separator.
                if (!localFilePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    localFilePath += Path.DirectorySeparatorChar;
                }

                // A fresh GUID is used as the boundary so that it is very unlikely to occur inside
                // the file bytes.
                multipartBoundary = Guid.NewGuid().ToString();

                Stream reqStream = null;

                // The file is opened only when there is no token; with a token, the upload sends
                // metadata that refers to bytes already on the server.
                if (string.IsNullOrEmpty(existingToken))
                {
                    reqStream = Utilities.OpenFile(localFilePath + localFilename);

                    //register active stream
                    lock (_activeStreamLock) { _activeStreams.Add(reqStream); }
                }

                FileInfo f = new FileInfo(localFilePath + localFilename);

                MultiStream multi;

                multi = PrepareCreateFileRequest(remoteFilepath, remoteFilename, checksum, "", reqStream, multipartBoundary, localFilename, f, content, existingToken);

                //register active stream
                lock (_activeStreamLock) { _activeStreams.Add(multi); }

                multi.OnEmitRead += new MultiStream.EmitRead(reqStream_OnEmitRead);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    WebOperationContext context = WebOperationContext.Current;

                    // Set the Cookie and headers
                    SetVaultRequestHeaders(context);

                    // The multipart content type with its boundary must be set after
                    // SetVaultRequestHeaders for the same reason, and the boundary has to match
                    // the one written into the body.
                    context.OutgoingRequest.ContentType = "multipart/form-data; boundary=" + multipartBoundary;

                    // The 0 is passed to CreateFileRequest; the chunked commit passes 3.
                    BaseRequest request = new CreateFileRequest(ref _vaultChannel, ref context, userUid, repositoryname, multi, 0);
                    AggregatedIoStats.Uploads.BeginOperation();
                    RequestFallbackHandler.Execute(ref request);
                    // The full file length is recorded even when a token was sent and no bytes
                    // were uploaded.
                    AggregatedIoStats.Uploads.CommitOperation(f.Length);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    // If the result has no files array, the log line below throws, and the catch
                    // then returns null.
                    filesUploaded = (FilesCollection)(request as CreateFileRequest).Result;

                    Logging.LogDebug0("VaultWCF", "Vault.CreateFile completed with filesUploaded.files.Length= " + filesUploaded.files.Length.ToString());
                }

                // Closing here runs on every path, including the catch below, because the
                // MultiStream holds the open local file.
                CloseActiveStreams();
            }
            catch (Exception eX)
            {
                CloseActiveStreams();
                filesUploaded = null;
                IOHelper.HandleException(eX, "CreateFile", userUid, repositoryname, localFilePath, OnAuthChange);
            }

            return filesUploaded;
        }

        /// <summary>
        /// Uploads the file as content chunks in order and appends one token per chunk to
        /// listTokens; the order of the list is the order the chunks must be joined in. A null file
        /// stream skips the loop and adds no tokens.
        /// </summary>
        public void UploadChunks(String userUid, String filePath, Int64 filesize, Int64 chunksize, IAsyncCallBack callback, ref List<ContentToken> listTokens)
        {
            Int64 bytesSent = 0;
            Int64 offset = 0;
            // The first chunk is capped at _chunkSize, so a file smaller than 10 MB goes up in a
            // single chunk of its own length.
            Int64 nextChunk = Math.Min(filesize, _chunkSize);
            List<IIoOperationEntity> operations = callback.Operations;
            // True while more chunks remain; false after the final chunk.
            bool moreChunks = true;
            int operationIndex = 0;

            callback.Progress(bytesSent, filesize);

            Stream fileStream = Utilities.OpenFile(filePath);

            Logging.LogDebug2("VaultWCF", "Vault.UploadChunks: About to start uploading chunks...");

            if (null != fileStream)
            {
                do
                {
                    using (new OperationContextScope(_vaultChannel as IContextChannel))
                    {
                        WebOperationContext context = WebOperationContext.Current;
                        // Reads until the shared chunk buffer holds nextChunk bytes (or the file
                        // ends), since one read may return fewer bytes than asked for.
                        int read = 0;
                        int count;
                        while (read < nextChunk && (count = fileStream.Read(_chunkBytes, read, (int)nextChunk - read)) > 0)
                        {
                            read += count;
                        }
                        String sum = CalculateChecksum(_chunkBytes, (int)nextChunk);
                        MemoryStream tempStream = new MemoryStream(_chunkBytes, 0, (int)nextChunk);

                        Logging.LogDebug2("VaultWCF", "Vault.UploadChunks: preparing to upload chunk at offset: " + offset);

                        global::Infrastructure.RESTModel.DV.BaseRequest request;
                        bool alreadyUploaded = false;
                        ContentToken token = null;
                        if (operations.Count > operationIndex)
                        {
                            IIoOperationEntity entity = operations[operationIndex];
                            // Resume check: the operation recorded at the same index as this chunk
                            // is reused only if its checksum equals the sum just computed; any
                            // mismatch causes the chunk to be uploaded again.
                            if (alreadyUploaded = (entity.Checksum == sum))
                            {
                                token = new ContentToken() { checksum = entity.Checksum, size = entity.Size, contentToken = entity.Token };
                                // When the stored checksum matches, nextChunk grows by the entity
                                // size, but only bytesSent and offset move the upload forward;
                                // offset still advances by a fixed 10 MB per pass.
                                nextChunk += entity.Size;
                            }
                        }
                        // The index is advanced before Persist is called, so the persisted index
                        // is one-based: the first chunk is persisted as 1 while it was looked up
                        // at operations[0].
                        operationIndex++;
                        if (!alreadyUploaded)
                        {
                            // We had no existing token, so we need to upload the chunk...
                            int Retries = 5;
                            bool UploadSucceeded = false;
                            while (!UploadSucceeded)                            
                            {
                                SetVaultRequestHeaders(context);
                                try
                                {
                                    // The same memory stream is reused on every retry, so it has
                                    // to be rewound or a retry would send an empty body.
                                    tempStream.Seek(0, SeekOrigin.Begin); //reposition strem ready to write to http.
                                    request = new CreateContentRequest(ref _vaultChannel, userUid, sum, nextChunk.ToString(), ref tempStream, 0, true);
                                    RequestFallbackHandler.Execute(ref request);
                                    if (null != request.Cookie)
                                    {
                                        _cookie = request.Cookie;
                                    }
                                    token = (request as CreateContentRequest).ContentToken;
                                    // The token is persisted straight after each chunk succeeds so
                                    // that an interrupted upload can skip the chunk next time
                                    // through the operations list.
                                    callback.Persist(operationIndex, token.contentToken, token.checksum); //Immediately commit the token to the database, so that on undetermined failure, we can resume, although not reliably guaranteed.
                                    bytesSent += nextChunk;
                                    callback.Progress(bytesSent, filesize);

                                    UploadSucceeded = true;
                                }
                                catch (Exception ex)
                                {
                                    if (ex.InnerException != null && ex.InnerException is WebException)
                                    {
                                        WebException wex = ex.InnerException as WebException;

                                        HttpWebResponse hr = wex.Response as HttpWebResponse;                                        

                                        if (hr != null)
                                        {
                                            if (hr.StatusCode == HttpStatusCode.Unauthorized)
                                            {
                                                //need to get a new session cookie....
                                                Logging.LogDebug2("VaultWCF", "Vault.UploadChunks: authentication failure during upload - trying to reauthenticate");
                                                // On a 401 the loop continues without spending a
                                                // retry, so repeated successful re-authentications
                                                // can retry the same chunk any number of times.
                                                if (_requestAuthentication.RequestAuthentication(ex))
                                                {
                                                    Logging.LogDebug2("VaultWCF", "Vault.UploadChunks: re-authentication success. Continuing...");
                                                    continue; //restart upload under new authentication cookie.
                                                }
                                                else
                                                {
                                                    Logging.LogDebug2("VaultWCF", "Vault.UploadChunks: re-authentication failed! Aborting...");
                                                    throw; //rethrow exception - trouble.
                                                }
                                            }
                                        }
                                    }

                                    // Only non-401 failures use up the budget of 5 attempts, with
                                    // a 3-second wait between them; on the fifth failure the
                                    // exception propagates to the caller.
                                    if (--Retries != 0)
                                    {
                                        Logging.LogWarning("VaultWCF", "Vault.UploadChunks: network failure during upload - retrying...");
                                        Thread.Sleep(3000);
                                        continue;
                                    }
                                    throw;
                                }
                                
                            } //retry loop                            
                        }

                        listTokens.Add(token);
                    }
                    Logging.LogDebug2("VaultWCF", "Vault.UploadChunks: uploaded chunk");
                    // The step is _chunkSize (10 MB), not the chunksize parameter. For example,
                    // with a 25 MB file the chunks are 10, 10 and 5 MB and the loop ends once
                    // offset reaches 30 MB.
                    offset += _chunkSize;

                    if (offset >= filesize)
                    {
                        Logging.LogDebug2("VaultWCF", "Vault.UploadChunks: final chunk");
                        moreChunks = false;
                    }
                    else
                    {
                        // The remaining byte count, capped at 10 MB, becomes the size of the next
                        // chunk.
                        nextChunk = Math.Min(filesize - offset, _chunkSize);
                    }

                }
                while (moreChunks);

                fileStream.Close();
                fileStream.Dispose();
                fileStream = null;
            }
        }

        /// <summary>
        /// Joins the content tokens with commas, for example "t1,t2,t3"; an empty list gives an
        /// empty string.
        /// </summary>
        private String BuildTokenList(ref List<ContentToken> listTokens)
        {
            Logging.LogDebug2("VaultWCF", "Vault.BuildTokenList: Building token list...");

            // Build the contentToken list
            StringBuilder tokenList = new StringBuilder();
            bool initialised = false;
            foreach (ContentToken token in listTokens)
            {
                if (initialised)
                {
                    tokenList.Append(",");
                }
                else
                {
                    initialised = true;
                }
                tokenList.Append(token.contentToken);
            }

            return tokenList.ToString();
        }

        private Stream BuildMessageBody(String remoteFilename, String remoteFilepath, String checksum, String tokenList)
        {
            Logging.LogDebug2("VaultWCF", "Vault.BuildMessageBody: Building message body...");

            XNamespace dv = "http://dv.jalvaria.com/ns/1.0";
            XNamespace a = "http://alternate.dv.jalvaria.com/ns/1.0";
            XNamespace dvi = "http://internal.dv.jalvaria.com/ns/1.0";

            XDocument document = new XDocument(new XElement(dv + "files",
                                        new XAttribute(XNamespace.Xmlns + "a", a),
                                        new XAttribute(XNamespace.Xmlns + "dvi", dvi),
                                            new XElement(dv + "file",
                                                new XElement(dv + "name", remoteFilename),
                                                new XElement(dv + "parentPath", remoteFilepath),
                                                new XElement(dv + "checksum", checksum),
                                                new XElement(dv + "contentToken", tokenList)
                                                )
                                            )
                                        );
            MemoryStream outStream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.ConformanceLevel = ConformanceLevel.Document;
            settings.Indent = true;
            // The writer is created with these default settings, not the settings configured
            // above.
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            using (XmlWriter writer = XmlWriter.Create(outStream, writerSettings))
            {
                document.Save(writer);
                writer.Flush();
                // Positions the stream 3 bytes in, past the UTF-8 byte order mark that XmlWriter
                // writes at the start, so reading begins at the XML declaration. This relies on
                // the default writer settings emitting a BOM.
                outStream.Seek(3, SeekOrigin.Begin);                                   // HACK remove the BOM
            }

            return outStream;
        }

        public object CreateFileChunked(String userUid, String repositoryname, String remoteFilename, String remoteFilepath, String localFilePath, bool doCompress, String content, String checksum, IAsyncCallBack callback)
        {
            Logging.LogDebug2("VaultWCF", String.Format("Vault.CreatefileChunked: repository: {0}, user: {1}, path: {2}", repositoryname, userUid, localFilePath + "/" + remoteFilename));

            object returnValue = null;

            try
            {
                String localFilename = remoteFilename;

                if (!localFilePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    localFilePath += Path.DirectorySeparatorChar;
                }

                FileInfo f = new FileInfo(localFilePath + localFilename);

                List<ContentToken> listTokens = new List<ContentToken>();

                // UploadChunks steps through the file by _chunkSize whatever this argument says.
                UploadChunks(userUid, localFilePath + localFilename, f.Length, _chunkSize, callback, ref listTokens);

                string tokenList = BuildTokenList(ref listTokens);

                // The body lists the chunk tokens comma-separated in upload order, so the server
                // can join the content in that same order.
                Stream outMemoryStream = BuildMessageBody(remoteFilename, remoteFilepath, checksum, tokenList);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    WebOperationContext context = WebOperationContext.Current;
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(context);

                    // The trailing 3 is passed to CreateFileRequest; CreateFile passes 0 for the
                    // single-part upload.
                    BaseRequest request = new CreateFileRequest(ref _vaultChannel, ref context, userUid, repositoryname, outMemoryStream, 3);                    
                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    returnValue = (request as CreateFileRequest).Result;
                }

                CloseActiveStreams();

                // Recorded chunk operations are cleared only after the final file request
                // succeeds, so a failed commit keeps them available for resuming.
                callback.ClearIoOperations();
            }
            catch (Exception eX)
            {
                CloseActiveStreams();
                returnValue = null;
                IOHelper.HandleException(eX, "CreateContent", userUid, repositoryname, localFilePath, OnAuthChange);
            }

            return returnValue;
        }

        /// <summary>
        /// Create a folder on the backend
        /// </summary>
        /// <param name="userUid">User id</param>
        /// <param name="repositoryname">The name of the repository</param>
        /// <param name="folderPath">The path to the folder</param>
        /// <param name="folderName">The name of the folder to create</param>
        /// <returns></returns>
        public VaultFolder CreateFolder(String userUid, String repositoryname, String folderPath, String folderName)
        {
            Logging.LogDebug2("VaultWCF", String.Format("Vault.CreateFolder: {0}/{1}, repository: {2}, user: {3}", folderPath, folderName, repositoryname, userUid));
            
            try
            {
                BaseRequest request = new CreateFolderRequest(ref _vaultChannel, userUid, repositoryname, folderPath, folderName);                
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    // This has to come after SetVaultRequestHeaders, which would otherwise
                    // overwrite the content type with the XML media type.
                    WebOperationContext.Current.OutgoingRequest.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                    
                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as CreateFolderRequest).Folder;
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "CreateFolder", userUid, repositoryname, folderPath + folderName, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Get the files in the folder
        /// </summary>
        /// <param name="userUid">User id</param>
        /// <param name="repositoryname">The name of the repository</param>
        /// <param name="path">The path to retrieve the list from</param>
        /// <param name="sort">Name of the field to sort by</param>
        /// <param name="version">Version to retrieve</param>
        /// <returns>VaultFolder</returns>
        public VaultFolder GetFolder(String userUid, String repositoryname, String path, String sort, String version)
        {
            Logging.LogDebug2("VaultWCF", String.Format("Vault.GetFolder: repository: {0}, user: {1}, path: {2}, version: {3}", repositoryname, userUid, path, version));
            
            try
            {
                  using (new OperationContextScope(_vaultChannel as IContextChannel))
                  {
                      // Set the Cookie and headers
                      SetVaultRequestHeaders(WebOperationContext.Current);

                      BaseRequest request = new GetFolderRequest(ref _vaultChannel, userUid, repositoryname, path, null, true, sort, null, null);

                      RequestFallbackHandler.Execute(ref request);
                      if (null != request.Cookie)
                      {
                          _cookie = request.Cookie;
                      }

                      return (request as GetFolderRequest).Folder;
                  }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "GetFolder", userUid, repositoryname, path, OnAuthChange);
            }

            return null;
        }
       
        /// <summary>
        /// Download a file from the backend
        /// </summary>
        /// <param name="userUid">User id</param>
        /// <param name="repositoryname">The name of the repository</param>
        /// <param name="remoteFilePath">The path of the file to retrieve</param>
        /// <param name="remoteFileName">The name of the file to retrieve</param>
        /// <param name="version">The version requested, default to most recent if not supplied</param>
        /// <param name="doCompressed">Whether to request a GZip response</param>
        /// <returns></returns>
        public Stream DownloadFile(String userUid, String repositoryname, String remoteFilePath, String remoteFileName, String version, bool doCompressed)
        {
            // A slash is inserted only when the path does not already end in one, so "a/" and "a"
            // both give "a/name".
            String filepath = remoteFilePath + ((remoteFilePath.EndsWith("/")) ? "" : "/") + remoteFileName;

            Logging.LogDebug2("VaultWCF", String.Format("Vault.DownloadFile: {0}, repository: {1}, user: {2}, file_path: {3}, version: {4}", filepath, repositoryname, userUid, filepath, version));

            try
            {
                Stream responseStream = null;

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    if (doCompressed)
                    {
                        WebOperationContext context = WebOperationContext.Current;
                        // Gzip is requested only when doCompressed is true, and then the whole
                        // response is decompressed below on the assumption that the server
                        // complied.
                        context.OutgoingRequest.Headers.Add("Accept-Encoding: gzip");
                        context.OutgoingRequest.Accept = "application/vnd.jalvaria.dv-1.3+xml";
                    }

                    // A null version fetches the most recent content.
                    BaseRequest request = new GetFileContentRequest(ref _vaultChannel, userUid, repositoryname, filepath, version);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    responseStream = (request as GetFileContentRequest).Stream;
                }

                if (doCompressed)
                {
                    MemoryStream tempStream = null;
                    Logging.LogDebug2("VaultWCF", "Decompressing..");
                    // The entire file is inflated into memory and rewound before it is returned,
                    // so memory use grows with the size of the file.
                    GZipStream gzipStream = new GZipStream(responseStream, CompressionMode.Decompress);
                    byte[] decompressBuffer = new byte[1024];
                    int nSize;
                    tempStream = new MemoryStream();
                    while ((nSize = gzipStream.Read(decompressBuffer, 0, 1024)) != 0)
                    {
                        tempStream.Write(decompressBuffer, 0, nSize);
                    }
                    tempStream.Seek(0, SeekOrigin.Begin);
                    Logging.LogDebug2("VaultWCF", "Stream unzip successful");
                    gzipStream.Close();
                    return tempStream;
                }
                return responseStream;
            }
            catch (Exception eX)
            {
                Logging.LogError("VaultWCF", String.Format("Vault.DownloadFile: {0} failed: {1}", filepath, eX.Message));
                IOHelper.HandleException(eX, "DownloadFile", userUid, repositoryname, filepath, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Retrieve the current used quota for this user
        /// </summary>
        /// <param name="lcid">Locale</param>
        /// <returns>Usage</returns>
        public Usage GetUsage(String lcid, bool testAuth)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "GetUsage");

                BaseRequest request = new GetUserUsageRequest(ref _vaultChannel, lcid);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as GetUserUsageRequest).Usage;
                }
            }
            catch (Exception eX)
            {
                // Web failures are passed to the web exception handler. Anything else is rethrown
                // as an authentication exception, so GetUsage also serves as an authentication
                // probe.
                if (eX.InnerException is WebException)
                {
                    IOHelper.HandleWebException((eX.InnerException as WebException), "GetUsage", lcid, testAuth.ToString(), null, OnAuthChange);
                }
                else
                {
                    Logging.LogError("VaultWCF", "GetUsage Exception: " + eX.Message);
                    throw new DVAuthenticationException("GetUsage Exception: " + eX.Message, eX);
                }
            }
            return null;
        }

        /// <summary>
        /// Close all active streams - needed to cleanup temp files
        /// </summary>
        public void CloseActiveStreams()
        {
            // The list is cleared after closing, so a second call closes nothing twice; a closed
            // stream that is registered again would be closed again.
            lock (_activeStreamLock)
            {
                Logging.LogDebug0("VaultWCF", "Closing active streams");
                foreach (Stream stream in _activeStreams)
                {
                    stream.Close();
                }
                _activeStreams.Clear();
            }
        }

        #endregion

        /// <summary>
        /// Check the response headers for an inbound Cookie
        /// </summary>
        private void CheckResponseCookie()
        {
            // This only works within an operation scope after a reply, because it reads the
            // incoming HTTP response properties.
            HttpResponseMessageProperty responseProperty = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];
            String newCookie = responseProperty.Headers.Get("Set-Cookie");
            if (null != newCookie)
            {
                Logging.LogInformation("VaultWCF", "Updating Cookie");
                _cookie = newCookie;
            }
        }


        internal void SetCookie(WebOperationContext context)
        {
            if (null != _cookie)
            {
                String cookie = _cookie;
                // The session cookie is used only when it starts with "NWB=". The token is the
                // text between "NWB=" and the first ';' (or the end), so "NWB=abc; path=/" gives
                // Authorization: NWB token="abc"; authVersion="1.0".
                int offset = cookie.IndexOf("NWB=");
                if (0 == offset)
                {
                    StringBuilder sb = new StringBuilder();
                    // The search runs on _cookie rather than the local copy; the two hold the same
                    // value.
                    int offsetend = _cookie.IndexOf(";");
                    if (offsetend < 0)
                    {
                        offsetend = cookie.Length;
                    }
                    sb.Append("NWB token=\"");
                    sb.Append(cookie.Substring(4, offsetend - 4));
                    sb.Append("\"; authVersion=\"1.0\"");
                    context.OutgoingRequest.Headers.Set(HttpRequestHeader.Authorization, sb.ToString());
                    context.OutgoingRequest.Headers.Set(HttpRequestHeader.Cookie, _cookie);
                }
            }
            else
            {
                JalvaRia.Common.Log.LogWarning("Empty cookie detected");
            }   
        }

        /// <summary>
        /// Add the cookie for the session if there is one available
        /// </summary>
        internal void SetAuthorizationHeader(WebOperationContext context)
        {
            if (null != _cookie)
            {
                String cookie = _cookie;
                int offset = cookie.IndexOf("NWB=");
                if (0 == offset)
                {
                    StringBuilder sb = new StringBuilder();
                    int offsetend = _cookie.IndexOf(";");
                    if (offsetend < 0)
                    {
                        offsetend = cookie.Length;
                    }
                    sb.Append("NWB token=\"");
                    sb.Append(cookie.Substring(4, offsetend - 4));
                    sb.Append("\"; authVersion=\"1.0\"");
                    context.OutgoingRequest.Headers.Set(HttpRequestHeader.Authorization, sb.ToString());
                }
            }
        }

        private void SetVaultRequestHeaders(WebOperationContext context)
        {
            // The same scope value is sent in both X-Scope-Service and X-Service-Identifier.
            context.OutgoingRequest.UserAgent = _configuration.GetUserAgent();
            context.OutgoingRequest.Headers.Set("X-Client-Platform", _configuration.GetClientPlatform());
            context.OutgoingRequest.Headers.Set("X-Client-Identifier", _configuration.GetClientIdentifier());
            context.OutgoingRequest.Headers.Set("X-Scope-Service", _configuration.GetScopeService());
            context.OutgoingRequest.Headers.Set("X-Service-Identifier", _configuration.GetScopeService());
            // Every request defaults to the 1.5 media type; callers that need another content type
            // or Accept have to set it after this call.
            context.OutgoingRequest.ContentType = "application/vnd.jalvaria.dv-1.5+xml";
            context.OutgoingRequest.Accept = "application/vnd.jalvaria.dv-1.5+xml";
            SetCookie(context);
            // SetCookie has already set Authorization when the cookie starts with "NWB=", so this
            // call writes the same value again; the Cookie header is set only by SetCookie.
            SetAuthorizationHeader(context);
        }

        private void SetVaultRequestHeaders(WebOperationContext context, DateTime modifiedSince)
        {
            // The "o" round-trip format is used after converting to UTC, for example
            // 2000-01-01T00:00:00.0000000Z.
            context.OutgoingRequest.IfModifiedSince = modifiedSince.ToUniversalTime().ToString("o");
            this.SetVaultRequestHeaders(context);
        }

        /// <summary>
        /// Log the output of the send for the streams sent over so we can see communication happening
        /// </summary>
        private void reqStream_OnEmitRead(long read, long size, String tag)
        {
            Logging.LogDebug2("VaultWCF", tag + " - uploaded: " + read + " bytes of " + size);
        }

        /// <summary>
        /// Send username and password to authenticate as new user
        /// </summary>
        /// <param name="accountName">Username</param>
        /// <param name="password">Password</param>
        /// <returns></returns>
        public UserAuth TESTAuthenticateUser(string accountName, string password)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "TESTAuthenticateUser");
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    
                    BaseRequest request = new TESTAuthenticateUserRequest(ref _vaultChannel, accountName, password);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as TESTAuthenticateUserRequest).UserAuth;
                }
            }
            catch (Exception eX)
            {
                if (eX.InnerException is WebException)
                {
                    IOHelper.HandleWebException((eX.InnerException as WebException), "TESTAuthenticateUser", accountName, password, null, OnAuthChange);
                }
                else
                {
                    Logging.LogError("VaultWCF", "TESTAuthenticateUser Exception: " + eX.Message);
                    throw new DVAuthenticationException("TESTAuthenticateUser Exception: " + eX.Message, eX);
                }
            }
            return null;
        }

        /// <summary>
        /// This test harness function lists existing users
        /// </summary>
        /// <param name="start">Start</param>
        /// <param name="size">Number of items to return</param>
        /// <returns>User Collection</returns>
        public UserCollection TESTListUsers(int start, int size)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "TESTListUsers");
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("TESTListUsers");

                    // TEST helpers like this one call the channel directly, without the fallback
                    // handler and without capturing a new cookie.
                    Stream stream = _vaultChannel.TESTListUsers(start.ToString(), size.ToString());
                    XmlSerializer newSerializer = new XmlSerializer(typeof(UserCollection));
                    return (UserCollection)newSerializer.Deserialize(stream);
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "TESTListUsers", null, null, null, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Create a new user
        /// </summary>
        /// <param name="accountName">Username</param>
        /// <param name="pwd">Password</param>
        /// <param name="phone_number">Phone number</param>
        /// <param name="first_name">First name</param>
        /// <param name="last_name">Last name</param>
        /// <param name="email">Email address</param>
        /// <param name="notificationmethod">Notification method</param>
        /// <returns>VaultUser</returns>
        public VaultUser TESTCreateUser(string accountName, string pwd, string phone_number, string first_name, string last_name, string email, string notificationmethod)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", String.Format("TESTCreateUser user: {0}, phone {1}, name: {2} {3}", accountName, phone_number, first_name, last_name));
                
                // Checked on the client before any request is sent; a null password throws a
                // NullReferenceException here.
                if (pwd.Length < 8)
                {
                    throw new DVException("Password has to be at least 8 characters long");
                }

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("TESTCreateUser");

                    Stream stream = _vaultChannel.TESTCreateUser(accountName, pwd, phone_number, 
                        email, first_name, last_name, notificationmethod);
                    XmlSerializer newSerializer = new XmlSerializer(typeof(VaultUser));
                    return (VaultUser)newSerializer.Deserialize(stream);
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "TESTCreateUser", accountName, null, null, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Delete an existing user
        /// </summary>
        /// <param name="accountName">The username to delete</param>
        public void TESTDeleteUser(string accountName)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "TESTDeleteUser " + accountName);
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("TESTDeleteUser");

                    _vaultChannel.TESTDeleteUser(accountName);
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "TESTDeleteUser", accountName, null, null, OnAuthChange);
            }
        }

        /// <summary>
        /// Get details on a specified user
        /// </summary>
        /// <param name="accountName">The username to look for</param>
        /// <returns></returns>
        public VaultUser TESTGetUserDetails(string accountName)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "TESTGetUserDetails " + accountName);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    BaseRequest request = new TESTGetUserDetailsRequest(ref _vaultChannel, accountName);

                    RequestFallbackHandler.Execute(ref request);
                    if (null != request.Cookie)
                    {
                        _cookie = request.Cookie;
                    }
                    return (request as TESTGetUserDetailsRequest).User;                    
                }
            }
            catch (Exception eX)
            {
                IOHelper.HandleException(eX, "TESTGetUserDetails", accountName, null, null, OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// Update a users details
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="accountName"></param>
        /// <param name="password"></param>
        /// <param name="phone"></param>
        /// <param name="email"></param>
        /// <param name="firstName"></param>
        /// <param name="lastName"></param>
        /// <param name="notificationMethod"></param>
        /// <param name="accountStatus"></param>
        public void TESTUpdateUser(string userUid, string accountName, string password, string phone,
                                  string email, string firstName, string lastName,
                                  string notificationMethod, string accountStatus)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", new StringBuilder("TESTUpdateUser ").Append(accountName).Append(". first name=").Append(firstName).Append(", last name =").Append(lastName).ToString());
                
                // Same local minimum of 8 characters; a null password throws before any request is
                // sent.
                if (password.Length < 8)
                {
                    throw new DVException("Password has to be at least 8 characters long.");
                }

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    // Set the Cookie and headers
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("TESTUpdateUser");

                    _vaultChannel.TESTUpdateUser(userUid, accountName, password, phone, email, firstName, lastName,
                                                                notificationMethod, accountStatus);
                }
            }
            catch (Exception eX)
            {
                if (eX.InnerException is WebException)
                {
                    IOHelper.HandleWebException((eX.InnerException as WebException), "TESTUpdateUser", accountName, null, null, OnAuthChange);
                }
                else
                {
                    Logging.LogError("VaultWCF", "TESTUpdateUser Exception: " + eX.Message);
                    // Non-web failures are rethrown unchanged, unlike the other TEST helpers,
                    // which pass them to HandleException.
                    throw;
                }
            }
        }
    }
}

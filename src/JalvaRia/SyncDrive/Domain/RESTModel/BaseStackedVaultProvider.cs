using System;
using JalvaRia.Common;
using System.IO;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    /// <summary>
    /// public abstract class BaseStackedVaultProvider
    /// It mimic BaseStackedRESTServiceAuthProvider and provide a base class for service implementing a IVaultProvider.
    /// </summary>
    public abstract class BaseStackedVaultProvider : IVaultProvider
    {
        /// <summary>
        /// The wrapped provider; it is set once in the constructor and never replaced, so every
        /// forwarding member below reaches the same instance for the life of this object.
        /// </summary>
        private IVaultProvider m_underlyingVaultProvider;

        /// <summary>
        /// public IVaultProvider UnderlyingVaultProvider
        /// property define underlyingVaultProvider of type IVaultProvider
        /// </summary>
        public IVaultProvider UnderlyingVaultProvider
        {
            get { return m_underlyingVaultProvider; }
            private set { m_underlyingVaultProvider = value; }
        }

        /// <summary>
        /// public BaseStackedVaultProvider(IVaultProvider)
        /// constructor
        /// </summary>
        public BaseStackedVaultProvider(IVaultProvider vaultProvider)
        {
            // The provider is stored before the handler is attached, so a sign-in change raised by
            // the wrapped provider can already be relayed through this object.
            this.UnderlyingVaultProvider = vaultProvider;
            // Subscribing here gives the wrapped provider a reference to this object through the
            // handler, and no code in this class ever unsubscribes. A null vaultProvider makes
            // this line throw a NullReferenceException, so no instance can be built around a null
            // provider.
            vaultProvider.OnAuthChange += new AuthChangeHandler(this.LocalOnAuthChange);
        }

        /// <summary>
        /// Occurs when [on auth change].
        /// </summary>
        public event AuthChangeHandler OnAuthChange;

        /// <summary>
        /// locals the on auth change.
        /// </summary>
        private void LocalOnAuthChange()
        {
            // With no subscribers the event field is null, so the check keeps a sign-in change
            // from throwing when nobody listens to this layer.
            if (OnAuthChange != null)
            {
                // The event is raised with no arguments, so listeners of this layer learn only
                // that sign-in state changed and must ask the provider for details themselves.
                OnAuthChange();
            }
        }


        #region IVaultProvider Members

        /// <summary>
        /// Gets or sets the cookie.
        /// </summary>
        /// <value>The cookie.</value>
        public virtual string Cookie
        {
            // Reads and writes pass straight to the wrapped provider, so this layer holds no
            // session cookie of its own and every layer in a stack shares the innermost value.
            // Subclasses may override this to change that.
            get
            {
                // No copy is cached here, so a cookie that changes below is seen at once by the
                // next read.
                return this.UnderlyingVaultProvider.Cookie;
            }
            set
            {
                // Setting the cookie here changes it on the wrapped provider, and so for every
                // caller that holds that provider directly.
                this.UnderlyingVaultProvider.Cookie = value;
            }
        }

        /// <summary>
        /// Gets the user.
        /// </summary>
        /// <value>The user.</value>
        public VaultUser User
        {
            // This property is not virtual, so a subclass cannot give a different user than the
            // wrapped provider reports.
            get 
            {
                return this.UnderlyingVaultProvider.User;
            }
        }

        /// <summary>
        /// Gets the size of the chunk.
        /// </summary>
        /// <value>The size of the chunk.</value>
        public virtual uint ChunkSize
        {
            // Upload chunking settings come from the wrapped provider unless a subclass overrides
            // them, so a stack uses the innermost provider's chunk size by default.
            get 
            {
                return this.UnderlyingVaultProvider.ChunkSize;
            }
        }

        /// <summary>
        /// Gets the chunk threshold.
        /// </summary>
        /// <value>The chunk threshold.</value>
        public virtual uint ChunkThreshold
        {
            // Like the chunk size, the threshold is passed through rather than stored, and it is
            // virtual so a layer can change when chunking applies.
            get 
            {
                return this.UnderlyingVaultProvider.ChunkThreshold;
            }
        }

        /// <summary>
        /// Calculates the checksum.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns></returns>
        public abstract string CalculateChecksum(string filename);

        /// <summary>
        /// Gets the user profile.
        /// </summary>
        /// <param name="accountName">Name of the account.</param>
        /// <returns></returns>
        public abstract VaultUser GetUserProfile(string accountName);

        /// <summary>
        /// Renames the folder.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="origName">The orig folder path.</param>
        /// <param name="newName">The new name.</param>
        /// <returns></returns>
        public abstract VaultFolder RenameFolder(string userUid, string repositoryname, string origName, string newName);

        /// <summary>
        /// Renames the file.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="folder">The folder.</param>
        /// <param name="origName">The orig name.</param>
        /// <param name="newName">The new name.</param>
        /// <returns></returns>
        public abstract VaultFile RenameFile(string userUid, string repositoryname, string folder, string origName, string newName);

        /// <summary>
        /// Copies the file.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="sourceFilename">The source filename.</param>
        /// <param name="destPath">The dest path.</param>
        /// <param name="destFilename">The dest filename.</param>
        /// <returns></returns>
        public abstract VaultFile CopyFile(string userUid, string repositoryname, string sourcePath, string sourceFilename, string destPath, string destFilename);

        /// <summary>
        /// Deletes the folder.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="path">The path.</param>
        /// <param name="permanently">if set to <c>true</c> [permanently].</param>
        public abstract void DeleteFolder(string userUid, string repositoryname, string path, bool permanently);

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="filePath">The file path.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="permanently">if set to <c>true</c> [permanently].</param>
        public abstract void DeleteFile(string userUid, string repositoryname, string filePath, string fileName, bool permanently);

        /// <summary>
        /// Closes the active streams.
        /// </summary>
        public abstract void CloseActiveStreams();

        /// <summary>
        /// Gets the usage.
        /// </summary>
        /// <param name="lcid">The lcid.</param>
        /// <param name="testAuth">if set to <c>true</c> [test auth].</param>
        /// <returns></returns>
        public abstract Usage GetUsage(string lcid, bool testAuth);

        /// <summary>
        /// Encodes the attributes.
        /// </summary>
        /// <param name="fAttr">The f attr.</param>
        /// <returns></returns>
        public abstract string EncodeAttributes(FileAttributes fAttr);

        /// <summary>
        /// Creates the folder.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="folderPath">The path to go to maybe "/".</param>
        /// <param name="folderName">The VaultFolder Name to create.</param>
        /// <returns></returns>
        public abstract VaultFolder CreateFolder(string userUid, string repositoryname, string folderPath, string folderName);

        /// <summary>
        /// Creates the file.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="remoteFilename">The filename.</param>
        /// <param name="remoteFilepath">The filepath.</param>
        /// <param name="localFilePath">The local file path.</param>
        /// <param name="doCompress">if set to <c>true</c> compress it.</param>
        /// <param name="content">The content if not a file.</param>
        /// <param name="checksum">The checksum.</param>
        /// <param name="callback">The callback.</param>
        /// <returns></returns>
        public abstract object CreateFileChunked(string userUid, string repositoryname, string remoteFilename, 
            string remoteFilepath, string localFilePath, bool doCompress, string content, string checksum, IAsyncCallBack callback);

        /// <summary>
        /// Contents the challenge response request.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="bodyData">The body data.</param>
        /// <returns></returns>
        public abstract Contents ContentChallengeResponseRequest(string userUid, Stream bodyData);

        /// <summary>
        /// Queries the content.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="checksum">The checksum.</param>
        /// <returns></returns>
        public abstract Contents QueryContent(string userUid, string checksum);

        /// <summary>
        /// Gets the file metadata.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="filePath">The file path.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="showdeleted">if set to <c>true</c> [showdeleted].</param>
        /// <returns></returns>
        public abstract VaultFile GetFileMetadata(string userUid, string repositoryname, string filePath, string fileName, bool showdeleted);

        /// <summary>
        /// Gets the repository.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <returns></returns>
        public abstract Repository GetRepository(string userUid, string repositoryname);

        /// <summary>
        /// Gets the sync.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="modifiedSince">The modified since.</param>
        /// <returns></returns>
        public abstract VaultFolder GetSync(string userUid, string repositoryname, DateTime modifiedSince);

        /// <summary>
        /// Gets the folder.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="path">The path.</param>
        /// <param name="sort">The sort.</param>
        /// <param name="version">The version.</param>
        /// <returns></returns>
        public abstract VaultFolder GetFolder(string userUid, string repositoryname, string path, string sort, string version);

        /// <summary>
        /// Downloads the file.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="remoteFilePath">The remote file path.</param>
        /// <param name="remoteFileName">Name of the remote file.</param>
        /// <param name="version">The version.</param>
        /// <param name="doCompressed">if set to <c>true</c> [do compressed].</param>
        /// <returns></returns>
        public abstract System.IO.Stream DownloadFile(string userUid, string repositoryname, string remoteFilePath, 
            string remoteFileName, string version, bool doCompressed);

        /// <summary>
        /// Creates the file.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <param name="remoteFilename">The filename.</param>
        /// <param name="remoteFilepath">The filepath.</param>
        /// <param name="localFilePath">The local file path.</param>
        /// <param name="doCompress">if set to <c>true</c> compress it.</param>
        /// <param name="content">The content if not a file.</param>
        /// <param name="checksum">The checksum.</param>
        /// <param name="existingToken">The continuation token from previous modified chunk per above.</param>
        /// <returns></returns>
        public abstract FilesCollection CreateFile(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, 
            bool doCompress, string content, string checksum, string existingToken);

        /// <summary>
        /// Closes the provider.
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// Gets the repositories.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <returns></returns>
        public abstract RepositoryCollection GetRepositories(string userUid);

        /// <summary>
        /// Creates the repository.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="repositoryname">The repositoryname.</param>
        /// <returns></returns>
        public abstract Repository CreateRepository(string userUid, string repositoryname);

        /// <summary>
        /// Gets the job.
        /// </summary>
        /// <param name="userUid">The user uid.</param>
        /// <param name="uid">The uid.</param>
        /// <returns></returns>
        public abstract Job GetJob(string userUid, string uid);

        /// <summary>
        /// Used to test get details
        /// </summary>
        /// <param name="accountName">Name of the account.</param>
        /// <returns></returns>
        public abstract VaultUser TESTGetUserDetails(string accountName);

        /// <summary>
        /// Test simple to give token to see if we are authenticated
        /// </summary>
        /// <param name="accountName">Name of the account.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public abstract UserAuth TESTAuthenticateUser(string accountName, string password);

        #endregion
    }
}

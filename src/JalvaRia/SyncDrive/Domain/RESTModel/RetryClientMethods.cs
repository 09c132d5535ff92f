/*
 * Wraps another vault provider and passes nearly every call straight to it through
 * UnderlyingVaultProvider. Results come back and exceptions rise unchanged: the class holds no
 * state of its own and makes exactly one attempt per call, with no loop and no catch. Only
 * checksum calculation and attribute encoding are answered here, from shared utilities, instead of
 * by the wrapped provider. The returned types, such as Contents, FilesCollection, VaultFolder and
 * VaultFile, are the XML data classes that carry the vault's answers.
 */
using JalvaRia.Common;
using System;
using System.IO;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    /// <summary>
    /// Carries only the default Exception message; it has no constructor that takes a message or an
    /// inner exception.
    /// </summary>
    public class DVVaultNoSpaceException : Exception { public DVVaultNoSpaceException() : base() { } }

    /// <summary>
    /// Stacks on another IVaultProvider. Each forwarding method adds nothing before or after its
    /// call, so wrapping a provider in this class changes no result except those of
    /// CalculateChecksum and EncodeAttributes.
    /// </summary>
    public class RetryVaultProvider : BaseStackedVaultProvider
    {
        /// <summary>
        /// Keeps nothing itself: the wrapped provider goes straight to the base constructor, and
        /// the members below reach their target through UnderlyingVaultProvider.
        /// </summary>
        public RetryVaultProvider(IVaultProvider vaultProvider) : base(vaultProvider) { }
        /// <summary>
        /// Computed locally from the named file with the common utilities, so the wrapped
        /// provider's own checksum logic is not consulted on this path.
        /// </summary>
        public override String CalculateChecksum( String filename)
        {
            return JalvaRia.Common.Utilities.CalculateChecksum(filename);
        }
        public override VaultUser GetUserProfile(string accountName) { return UnderlyingVaultProvider.GetUserProfile(accountName); }
        public override VaultFolder RenameFolder(string userUid, string repositoryname, string origName, string newName) { return UnderlyingVaultProvider.RenameFolder(userUid, repositoryname, origName, newName); }
        public override VaultFile RenameFile(string userUid, string repositoryname, string folder, string origName, string newName) { return UnderlyingVaultProvider.RenameFile(userUid, repositoryname, folder, origName, newName); }
        public override VaultFile CopyFile(string userUid, string repositoryname, string sourcePath, string sourceFilename, string destPath, string destFilename) { return UnderlyingVaultProvider.CopyFile(userUid, repositoryname, sourcePath, sourceFilename, destPath, destFilename); }
        public override void DeleteFolder(string userUid, string repositoryname, string path, bool permanently) { UnderlyingVaultProvider.DeleteFolder(userUid, repositoryname, path, permanently); }
        public override void DeleteFile(string userUid, string repositoryname, string filePath, string fileName, bool permanently) { UnderlyingVaultProvider.DeleteFile(userUid, repositoryname, filePath, fileName, permanently); }
        public override void CloseActiveStreams() { UnderlyingVaultProvider.CloseActiveStreams(); }
        public override Usage GetUsage(string lcid, bool testAuth) { return UnderlyingVaultProvider.GetUsage(lcid, testAuth); }
        /// <summary>
        /// Like CalculateChecksum, this is answered from VaultUtilities rather than the wrapped
        /// provider, so attribute encoding is the same whichever provider sits underneath.
        /// </summary>
        public override String EncodeAttributes(System.IO.FileAttributes fAttr) { return VaultUtilities.EncodeAttributes(fAttr); }
        public override VaultFolder CreateFolder(string userUid, string repositoryname, string folderPath, string folderName)
        {
           return UnderlyingVaultProvider.CreateFolder(userUid, repositoryname, folderPath, folderName);
        }

        /// <summary>
        /// The callback is handed on untouched, and the untyped result is returned without
        /// inspection or conversion.
        /// </summary>
        public override System.Object CreateFileChunked(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, bool doCompress, string content, string checksum, IAsyncCallBack callback)
        {
            return UnderlyingVaultProvider.CreateFileChunked(userUid, repositoryname, remoteFilename, remoteFilepath, localFilePath, doCompress, content, checksum, callback);
        }

        /// <summary>
        /// The body stream is passed on without being read, rewound or disposed here, so its
        /// position and lifetime are not changed by this layer.
        /// </summary>
        public override Contents ContentChallengeResponseRequest(String userUid, Stream bodyData)
        {
            return UnderlyingVaultProvider.ContentChallengeResponseRequest(userUid, bodyData);
        }

        /// <summary>
        /// QueryContent and ContentChallengeResponseRequest both yield a Contents, whose content
        /// and contentChallenge arrays hold whatever the wrapped provider produced.
        /// </summary>
        public override Contents QueryContent(String userUid, String checksum)
        {
            return UnderlyingVaultProvider.QueryContent(userUid, checksum);
        }

        public override VaultFile GetFileMetadata(string userUid, string repositoryname, string filePath, string fileName, bool showdeleted) { return UnderlyingVaultProvider.GetFileMetadata(userUid, repositoryname, filePath, fileName, showdeleted); }
        public override Repository GetRepository(string userUid, string repositoryname) { return UnderlyingVaultProvider.GetRepository(userUid, repositoryname); }
        public override VaultFolder GetSync(string userUid, string repositoryname, System.DateTime modifiedSince) { return UnderlyingVaultProvider.GetSync(userUid, repositoryname, modifiedSince); }
        public override VaultFolder GetFolder(string userUid, string repositoryname, string path, string sort, string version) { return UnderlyingVaultProvider.GetFolder(userUid, repositoryname, path, sort, version); }

        /// <summary>
        /// The stream comes back exactly as the wrapped provider returned it; this wrapper neither
        /// buffers it nor disposes it.
        /// </summary>
        public override System.IO.Stream DownloadFile(string userUid, string repositoryname, string remoteFilePath, string remoteFileName, string version, bool doCompressed)
        {
            return UnderlyingVaultProvider.DownloadFile(userUid, repositoryname, remoteFilePath, remoteFileName, version, doCompressed);
        }

        /// <summary>
        /// existingToken, content and checksum are forwarded unchanged; this layer does not check
        /// them against each other.
        /// </summary>
        public override FilesCollection CreateFile(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, bool doCompress, string content, string checksum, string existingToken)
        {
            return UnderlyingVaultProvider.CreateFile(userUid, repositoryname, remoteFilename, remoteFilepath, localFilePath, doCompress, content, checksum, existingToken);
        }

        public override void Close() { UnderlyingVaultProvider.Close(); }
        public override RepositoryCollection GetRepositories(string userUid) { return UnderlyingVaultProvider.GetRepositories(userUid); }
        public override Repository CreateRepository(string userUid, string repositoryname) { return UnderlyingVaultProvider.CreateRepository(userUid, repositoryname); }
        public override Job GetJob(string userUid, string uid) { return UnderlyingVaultProvider.GetJob(userUid, uid); }
        /// <summary>
        /// The TEST-prefixed account calls go through like the rest, with no extra guard in this
        /// layer.
        /// </summary>
        public override VaultUser TESTGetUserDetails(string accountName) { return UnderlyingVaultProvider.TESTGetUserDetails(accountName); }
        public override UserAuth TESTAuthenticateUser(string accountName, String password) { return UnderlyingVaultProvider.TESTAuthenticateUser(accountName, password); }
    }
}

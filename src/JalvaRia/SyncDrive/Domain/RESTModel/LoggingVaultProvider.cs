/*
 * Wraps another vault provider, checks the arguments of each call, forwards the call to that
 * provider and writes a debug log line after it returns. Each forwarding method follows the same
 * order: it rejects null or empty string arguments with ArgumentNullException, calls
 * UnderlyingVaultProvider with the arguments unchanged, logs the call and its result, then returns
 * that result unchanged. Because logging comes after the call, an exception from the wrapped
 * provider propagates without a log line. The private ...ToStr helpers turn result objects into
 * readable log text and print "<NULL>" for null or empty values. CalculateChecksum and
 * EncodeAttributes get their results from utility classes rather than from the wrapped provider.
 */
#region using

using System;
using System.IO;
using System.Text;
using JalvaRia.Common;

#endregion


namespace JalvaRia.SyncDrive.Domain.RESTModel
{
  /// <summary>
  /// LoggingVaultProvider extends BaseStackedVaultProvider.  It wraps an IVaultProvider.
  /// It logs calls to the IVaultProvider's methods, then calls the
  /// underlying provider.  Admittedly, logging calls isn't tremendously interesting, but there
  /// are some things it does.
  /// a) Construction.  IVaultProvider is not meant to be constructed directly, but LoggingVaultProvider is.
  /// b) Validation of parameters. LoggingVaultProvider checks input parameters and throws if it is invalid.
  /// </summary>
  public class LoggingVaultProvider : BaseStackedVaultProvider
  {
    /// <summary>
    /// The wrapped provider goes to the base constructor. Every override in this class reaches it
    /// through UnderlyingVaultProvider, and the class declares no fields of its own.
    /// </summary>
    public LoggingVaultProvider (IVaultProvider vaultProvider) : base(vaultProvider)
    {
    }

    /// <summary>
    /// This passes straight through to the wrapped provider. The value is the session credential,
    /// so the debug log shows "***" in its place on both get and set.
    /// </summary>
    public override string Cookie
    {
      get
      {
        // The cookie is read before logging, so the log line is written only after the wrapped
        // getter has succeeded.
        string result = UnderlyingVaultProvider.Cookie;
        Log.LogDebug0("LoggingVaultProvider.Cookie.get returning ***");
        return result;
      }

      set
      {
        // The value is stored on the wrapped provider first, so if that setter throws, no log line
        // is written.
        UnderlyingVaultProvider.Cookie = value;
        Log.LogDebug0("LoggingVaultProvider.Cookie.set sets value to ***");
      }
    }

    /// <summary>
    /// Only the getter is overridden. The value comes unchanged from the wrapped provider.
    /// </summary>
    public override uint ChunkSize
    {
      get
      {
        uint result = UnderlyingVaultProvider.ChunkSize;
        // ToString on a uint gives plain decimal digits, so a chunk size of 4194304 bytes logs as
        // exactly that number.
        Log.LogDebug0("LoggingVaultProvider.ChunkSize returning " + result.ToString());
        return result;
      }
    }

    /// <summary>
    /// As with ChunkSize, the value comes unchanged from the wrapped provider and only the read is
    /// logged.
    /// </summary>
    public override uint ChunkThreshold
    {
      get
      {
        uint result = UnderlyingVaultProvider.ChunkThreshold;
        Log.LogDebug0("LoggingVaultProvider.ChunkThreshold returning " + result.ToString());
        return result;
      }
    }

    /// <summary>
    /// An empty filename is rejected with ArgumentNullException just as null is, because
    /// String.IsNullOrEmpty treats both the same way.
    /// </summary>
    public override string CalculateChecksum(string filename)
    {
      // Validation
      if (String.IsNullOrEmpty(filename))
        throw new ArgumentNullException("filename");

      // The checksum is computed from the named file by Utilities.CalculateChecksum. The wrapped
      // provider is not consulted for this member.
      string result = Utilities.CalculateChecksum(filename);
      Log.LogDebug0("LoggingVaultProvider.CalculateChecksum(filename=" + filename + ") returning " + result);
      return result;
    }

    /// <summary>
    /// Validates the parameters,
    /// calls UnderlyingVaultProvider.GetUserProfile() and then forwards the result to this object's consumer.
    /// </summary>
    public override VaultUser GetUserProfile(string accountName)
    {
      // Validation
      if (String.IsNullOrEmpty(accountName))
        throw new ArgumentNullException("accountName");

      // Call underlying provider
      VaultUser result = UnderlyingVaultProvider.GetUserProfile(accountName);
      // VaultUserToStr renders the whole profile, including usage. It prints "<NULL>" for a null
      // result, so a missing profile is logged instead of causing an exception here.
      Log.LogDebug0("LoggingVaultProvider.GetUserProfile(" + accountName + ") returning " + VaultUserToStr(result));
      return result;
    }

    /// <summary>
    /// Validates the parameters,
    /// calls UnderlyingVaultProvider.RenameFolder() and then forwards the result to this object's consumer.
    /// </summary>
    public override VaultFolder RenameFolder(string userUid, string repositoryname, string origName, string newName)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      // The checks run in parameter order, so when several arguments are missing, the exception
      // names the first one. None of the arguments reach the wrapped provider if any check fails.
      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      if (String.IsNullOrEmpty(origName))
        throw new ArgumentNullException("origName");

      if (String.IsNullOrEmpty(newName))
        throw new ArgumentNullException("newName");

      // Call underlying provider
      VaultFolder result = UnderlyingVaultProvider.RenameFolder(userUid, repositoryname, origName, newName);
      // FolderToStr expands the returned folder, including its change list and the counts of its
      // child files and folders. A null result logs as "<NULL>".
      Log.LogDebug0("LoggingVaultProvider.RenameFolder(userUid=" + userUid +
                    ", repositoryname=" + repositoryname +
                    ", origName=" + origName +
                    ", newName=" + newName +
                    ") returning " + FolderToStr(result));
      return result;
    }

    /// <summary>
    /// Validates the parameters,
    /// calls UnderlyingVaultProvider.RenameFile() and then forwards the result to this object's consumer.
    /// </summary>
    public override VaultFile RenameFile(string userUid, string repositoryname, string folder, string origName, string newName)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      // RenameFile makes the same checks as RenameFolder plus one for the containing folder. Empty
      // strings fail here too.
      if (String.IsNullOrEmpty(folder))
        throw new ArgumentNullException("folder");

      if (String.IsNullOrEmpty(origName))
        throw new ArgumentNullException("origName");

      if (String.IsNullOrEmpty(newName))
        throw new ArgumentNullException("newName");

      // Call underlying provider
      VaultFile result = UnderlyingVaultProvider.RenameFile(userUid, repositoryname, folder, origName, newName);
      // FileToStr lists the returned file's checksums, change list, custom attributes, flags,
      // name, parent path, size and version. A null result logs as "<NULL>".
      Log.LogDebug0("LoggingVaultProvider.RenameFile(userUid=" + userUid +
                    ", repositoryname=" + repositoryname +
                    ", folder=" + folder +
                    ", origName=" + origName +
                    ", newName=" + newName +
                    ") returning " + FileToStr(result));
      return result;
    }

    /// <summary>
    /// Validates the parameters, calls UnderlyingVaultProvider.CopyFile() and then forwards the result to this object's consumer.
    /// </summary>
    public override VaultFile CopyFile(string userUid,
                                       string repositoryname,
                                       string sourcePath,
                                       string sourceFilename,
                                       string destPath,
                                       string destFilename)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      // All six strings are required. The wrapped provider's result is returned directly, and no
      // log line is written for this method.
      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      if (String.IsNullOrEmpty(sourcePath))
        throw new ArgumentNullException("sourcePath");

      if (String.IsNullOrEmpty(sourceFilename))
        throw new ArgumentNullException("sourceFilename");

      if (String.IsNullOrEmpty(destPath))
        throw new ArgumentNullException("destPath");

      if (String.IsNullOrEmpty(destFilename))
        throw new ArgumentNullException("destFilename");

      // Call underlying provider
      return UnderlyingVaultProvider.CopyFile(userUid, repositoryname, sourcePath, sourceFilename, destPath, destFilename);
    }

    /// <summary>
    /// DeleteFolder returns nothing, so the log records only the arguments followed by "called".
    /// The permanently flag is a bool and is forwarded without checks.
    /// </summary>
    public override void DeleteFolder(string userUid, string repositoryname, string path, bool permanently)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      if (String.IsNullOrEmpty(path))
        throw new ArgumentNullException("path");

      // The folder is deleted before the log line is written, so if the wrapped call throws,
      // nothing is logged.
      UnderlyingVaultProvider.DeleteFolder(userUid, repositoryname, path, permanently);

      Log.LogDebug0("LoggingVaultProvider.DeleteFolder(userUid=" +
                    userUid +
                    ", repositoryname = " +
                    repositoryname +
                    "path = " +
                    path +
                    ", permanently=" +
                    permanently.ToString() +
                    ") called");
    }

    /// <summary>
    /// Both the folder path and the file name are required. The permanently flag is forwarded as
    /// given.
    /// </summary>
    public override void DeleteFile(string userUid, string repositoryname, string filePath, string fileName, bool permanently)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      if (String.IsNullOrEmpty(filePath))
        throw new ArgumentNullException("filePath");

      if (String.IsNullOrEmpty(fileName))
        throw new ArgumentNullException("fileName");

      // As in DeleteFolder, the log line follows the call and is skipped if the call throws.
      UnderlyingVaultProvider.DeleteFile(userUid, repositoryname, filePath, fileName, permanently);

      Log.LogDebug0("LoggingVaultProvider.DeleteFile(userUid=" +
                    userUid +
                    ", repositoryname=" +
                    repositoryname +
                    "filePath=" +
                    filePath +
                    ", fileName=" +
                    fileName +
                    ", permanently=" +
                    permanently.ToString() +
                    ") called");
    }

    /// <summary>
    /// There are no arguments to validate. The wrapped provider's streams are closed before the log
    /// line is written.
    /// </summary>
    public override void CloseActiveStreams()
    {
      UnderlyingVaultProvider.CloseActiveStreams();

      Log.LogDebug0("LoggingVaultProvider.CloseActiveStreams() called");

    }

    /// <summary>
    /// lcid must be non-empty. testAuth is forwarded unchanged.
    /// </summary>
    public override Usage GetUsage(string lcid, bool testAuth)
    {
      // Validation
      if (String.IsNullOrEmpty(lcid))
        throw new ArgumentNullException("lcid");

      Usage result = UnderlyingVaultProvider.GetUsage(lcid, testAuth);
      // A null result is handled, so allowed and total are read only from a non-null Usage. The
      // null itself is still returned to the caller.
      if (null != result)
      {
        Log.LogDebug0("LoggingVaultProvider.GetUsage() returning Usage(allowed=" +
                      result.allowed.ToString() +
                      ", total=" + result.total.ToString() +
                      ")");
      }
      else {
        Log.LogDebug0("LoggingVaultProvider.GetUsage() returned null");
      }

      return result;
    }

    /// <summary>
    /// Nothing is validated here. The encoding comes from VaultUtilities.EncodeAttributes rather
    /// than from the wrapped provider, and the flags are logged by their enum names.
    /// </summary>
    public override string EncodeAttributes(FileAttributes fAttr)
    {
      string result = VaultUtilities.EncodeAttributes(fAttr);
      Log.LogDebug0("LoggingVaultProvider.EncodeAttributes(fAttr=" +
                    fAttr.ToString() +
                    ") returning " + result.ToString());
      return result;
    }

    /// <summary>
    /// All four strings are required, including the name of the folder to create inside folderPath.
    /// </summary>
    public override VaultFolder CreateFolder(string userUid, string repositoryname, string folderPath, string folderName)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      if (String.IsNullOrEmpty(folderPath))
        throw new ArgumentNullException("folderPath");

      if (String.IsNullOrEmpty(folderName))
        throw new ArgumentNullException("folderName");

      VaultFolder result = UnderlyingVaultProvider.CreateFolder(userUid, repositoryname, folderPath, folderName);
      // The log text comes from the returned object's own ToString rather than from FolderToStr,
      // so it shows whatever VaultFolder.ToString produces.
      Log.LogDebug0("LoggingVaultProvider.CreateFolder( ) returning " + result.ToString());
      return result;
    }

    /// <summary>
    /// callback is passed on untouched. The returned object is whatever the wrapped provider
    /// produces, and it is not inspected here.
    /// </summary>
    public override object CreateFileChunked(string userUid,
                                      string repositoryname,
                                      string remoteFilename,
                                      string remoteFilepath,
                                      string localFilePath,
                                      bool doCompress,
                                      string content,
                                      string checksum,
                                      IAsyncCallBack callback)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      if (String.IsNullOrEmpty(remoteFilename))
        throw new ArgumentNullException("remoteFilename");

      if (String.IsNullOrEmpty(remoteFilepath))
        throw new ArgumentNullException("remoteFilepath");

      // localFilePath is required even when content is supplied.
      if (String.IsNullOrEmpty(localFilePath))
        throw new ArgumentNullException("localFilePath");

      // don't validate checksum, content, or callback

      object result = UnderlyingVaultProvider.CreateFileChunked(userUid,
                                                        repositoryname,
                                                        remoteFilename,
                                                        remoteFilepath,
                                                        localFilePath,
                                                        doCompress,
                                                        content,
                                                        checksum,
                                                        callback);
      // content, checksum and callback are left out of the log line and shown as "..", and the
      // returned object is not described.
      Log.LogDebug0("LoggingVaultProvider.CreateFileChunked(userUid=" +
                    userUid +
                    ", repositoryname=" +
                    repositoryname +
                    ", remoteFilename=" +
                    remoteFilename +
                    ", remoteFilename=" +
                    remoteFilename +
                    ", remoteFilepath=" +
                    remoteFilepath +
                    ", localFilePath=" +
                    localFilePath +
                    ", doCompress=" +
                    doCompress.ToString() +
                    ",..,..) returning an object");
      return result;
    }

    /// <summary>
    /// Only the user id and the presence of a stream are checked before the stream goes to the
    /// wrapped provider.
    /// </summary>
    public override Contents ContentChallengeResponseRequest(string userUid, Stream bodyData)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      // Because bodyData is a Stream, it is checked for null only. Its position and contents are
      // left to the wrapped provider.
      if (null == bodyData)
        throw new ArgumentNullException("bodyData");

      Contents result = UnderlyingVaultProvider.ContentChallengeResponseRequest(userUid, bodyData);
      // The stream is logged through ToString, which Stream inherits from Object and which gives a
      // type name. The request body is therefore not read for the log.
      Log.LogDebug0("LoggingVaultProvider.ContentChallengeResponseRequest(userUid=" + userUid + ", bodyData=" + bodyData.ToString());
      return result;
    }

    /// <summary>
    /// Both the user id and the checksum are required. The result is returned but not written to
    /// the log.
    /// </summary>
    public override Contents QueryContent(string userUid, string checksum)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(checksum))
        throw new ArgumentNullException("checksum");

      Contents result = UnderlyingVaultProvider.QueryContent(userUid, checksum);
      Log.LogDebug0("LoggingVaultProvider.QueryContent(userUid=" + userUid +
                    ", checksum=" + checksum);
      return result;
    }

    /// <summary>
    /// showdeleted is forwarded unchanged, and only the string arguments are checked.
    /// </summary>
    public override VaultFile GetFileMetadata(string userUid,
                                              string repositoryname,
                                              string filePath,
                                              string fileName,
                                              bool showdeleted)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      if (String.IsNullOrEmpty(filePath))
        throw new ArgumentNullException("filePath");

      if (String.IsNullOrEmpty(fileName))
        throw new ArgumentNullException("fileName");

      // The log line uses the result's own ToString rather than FileToStr, so its text depends on
      // VaultFile.ToString.
      VaultFile result = UnderlyingVaultProvider.GetFileMetadata(userUid, repositoryname, filePath, fileName, showdeleted);
      Log.LogDebug0("LoggingVaultProvider.GetFileMetadata(userUid=" + userUid + ", repositoryname=" + repositoryname +
                ", filePath=" + filePath + ") returning " + result.ToString());
      return result;
    }

    /// <summary>
    /// Both the user id and the repository name are required. RepositoryToStr shows the
    /// repository's name, last modification and total usage, or "&lt;NULL&gt;" when nothing came
    /// back.
    /// </summary>
    public override Repository GetRepository(string userUid, string repositoryname)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      Repository result = UnderlyingVaultProvider.GetRepository(userUid, repositoryname);
      Log.LogDebug0("LoggingVaultProvider.GetRepository(userUid=" +
                    userUid +
                    ", repositoryname=" +
                    repositoryname +
                    ") returning " + RepositoryToStr(result));
      return result;
    }


    /// <summary>
    /// modifiedSince is forwarded without checks. The log line records the user and the repository
    /// but not the date or the returned folder.
    /// </summary>
    public override VaultFolder GetSync(string userUid, string repositoryname, DateTime modifiedSince)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      VaultFolder result = UnderlyingVaultProvider.GetSync(userUid, repositoryname, modifiedSince);
      Log.LogDebug0("LoggingVaultProvider.GetRepository(userUid=" +
                    userUid +
                    ", repositoryname=" +
                    repositoryname +
                    ") ");
      return result;
    }

    /// <summary>
    /// sort and version are optional. They are not validated, may be null or empty, and the log
    /// shows either case as "&lt;NULL&gt;".
    /// </summary>
    public override VaultFolder GetFolder(string userUid,
                                          string repositoryname,
                                          string path,
                                          string sort,
                                          string version)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      if (String.IsNullOrEmpty(path))
        throw new ArgumentNullException("path");

      VaultFolder result = UnderlyingVaultProvider.GetFolder(userUid, repositoryname, path, sort, version);
      // For example, with path "/docs", sort null and version "3", the log reads "path=/docs,
      // sort=<NULL>, version=3" followed by the expanded folder.
      Log.LogDebug0("LoggingVaultProvider.GetFolder(userUid=" +
                    userUid +
                    ", repositoryname=" +
                    repositoryname +
                    ", path=" +
                    path +
                    ", sort=" +
                    (String.IsNullOrEmpty(sort) ? "<NULL>" : sort) +
                    ", version=" +
                    (String.IsNullOrEmpty(version) ? "<NULL>" : version) + 
                    ") returning " + FolderToStr(result));
      return result;
    }

    /// <summary>
    /// version may be null or empty, unlike the path and the name. doCompressed is forwarded as is.
    /// </summary>
    public override Stream DownloadFile(string userUid,
                                        string repositoryname,
                                        string remoteFilePath,
                                        string remoteFileName,
                                        string version,
                                        bool doCompressed)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      if (String.IsNullOrEmpty(remoteFilePath))
        throw new ArgumentNullException("remoteFilePath");

      if (String.IsNullOrEmpty(remoteFileName))
        throw new ArgumentNullException("remoteFileName");

      // This method neither reads nor disposes the stream. The caller receives it exactly as the
      // wrapped provider returned it.
      Stream result = UnderlyingVaultProvider.DownloadFile(userUid,
                                                           repositoryname,
                                                           remoteFilePath,
                                                           remoteFileName,
                                                           version,
                                                           doCompressed);
      // Only the stream's ToString appears in the log, so no file data is read for logging.
      Log.LogDebug0("LoggingVaultProvider.DownloadFile(userUid=" +
                    userUid +
                    ", repositoryname=" +
                    repositoryname +
                    ", remoteFilePath=" +
                    remoteFilePath +
                    ", remoteFileName=" +
                    remoteFileName +
                    ", version=" +
                    ((String.IsNullOrEmpty(version)) ? "<NULL>" : version) +
                    ", doCompressed=" +
                    doCompressed +
                    ") returning " +
                    result.ToString());
      return result;
    }

    /// <summary>
    /// Builds a one-line description of a VaultFile for the log. Null or empty string fields print
    /// as "&lt;NULL&gt;", and changes and customAttributes are expanded by ChangesToStr and
    /// CustomsToStr.
    /// </summary>
    private string FileToStr(VaultFile result)
    {
      StringBuilder sb = new StringBuilder();

      if (result == null)
      {
        sb.Append("<NULL>");
      }
      else
      {
        sb.Append("File(");
        sb.Append("baseChecksum=" + (String.IsNullOrEmpty(result.baseChecksum) ? "<NULL>" : result.baseChecksum));
        sb.Append("changes=" + ChangesToStr(result.changes));
        sb.Append("checksum=" + (String.IsNullOrEmpty(result.checksum) ? "<NULL>" : result.checksum));
        sb.Append("contentChanged=" + result.contentChanged.ToString());
        sb.Append("contentType=" + (String.IsNullOrEmpty(result.contentType) ? "<NULL>" : result.contentType));
        sb.Append("customAttributes=" + CustomsToStr(result.customAttributes));
        sb.Append("customAttributesChanged=" + result.customAttributesChanged.ToString());
        // deleted is appended through string concatenation, which gives the same True or False
        // text as the explicit ToString calls around it.
        sb.Append("deleted=" + result.deleted);
        sb.Append("name=" + (String.IsNullOrEmpty(result.name) ? "<NULL>" : result.name));
        sb.Append("parentPath=" + (String.IsNullOrEmpty(result.parentPath) ? "<NULL>" : result.parentPath));
        sb.Append("size=" + result.size.ToString());
        sb.Append("versionCreated=" + result.versionCreated.ToString());
        sb.Append(")");
      }
      return sb.ToString();
    }

    /// <summary>
    /// Takes the same arguments as CreateFileChunked except that existingToken replaces the
    /// callback. existingToken, content and checksum are forwarded without validation.
    /// </summary>
    public override FilesCollection CreateFile(string userUid,
                                      string repositoryname,
                                      string remoteFilename,
                                      string remoteFilepath,
                                      string localFilePath,
                                      bool doCompress,
                                      string content,
                                      string checksum,
                                      string existingToken)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      if (String.IsNullOrEmpty(remoteFilename))
        throw new ArgumentNullException("remoteFilename");

      if (String.IsNullOrEmpty(remoteFilepath))
        throw new ArgumentNullException("remoteFilepath");

      if (String.IsNullOrEmpty(localFilePath))
        throw new ArgumentNullException("localFilePath");

      // don't validate checksum or content,
      // Pass all params to provider
      FilesCollection result = UnderlyingVaultProvider.CreateFile(userUid,
                                                      repositoryname,
                                                      remoteFilename,
                                                      remoteFilepath,
                                                      localFilePath,
                                                      doCompress,
                                                      content,
                                                      checksum,
                                                      existingToken);
      // content, checksum and existingToken are summarized as "...". The FilesCollection is logged
      // through its own ToString.
      Log.LogDebug0("LoggingVaultProvider.CreateFile(userUid=" +
                    userUid +
                    ", repositoryname=" +
                    repositoryname +
                    ", remoteFilename=" +
                    remoteFilename +
                    ", remoteFilepath=" +
                    remoteFilepath +
                    ", localFilePath=" +
                    localFilePath +
                    ", doCompress=" +
                    doCompress +
                    ", ...) returning " +
                    result.ToString());

      return result;
    }

    /// <summary>
    /// The wrapped provider is closed before the log line is written, and there is nothing to
    /// validate.
    /// </summary>
    public override void Close()
    {
      UnderlyingVaultProvider.Close();

      Log.LogDebug0("LoggingVaultProvider.Close() called ");
    }

    /// <summary>
    /// Only userUid is required. The log summarizes the returned collection instead of listing
    /// every repository.
    /// </summary>
    public override RepositoryCollection GetRepositories(string userUid)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      RepositoryCollection result = UnderlyingVaultProvider.GetRepositories(userUid);

      string s;
      // A null or empty array logs "result.repositories.length=0", and a single entry logs its
      // name. With three entries, the log reads "3 respositories found" and names only
      // repositories[0] and repositories[1].
      if (null == result.repositories || 0 == result.repositories.Length)
        s = "result.repositories.length=0";
      else if (1 == result.repositories.Length)
        s = "1 respository found; repositories[0].name = " + (String.IsNullOrEmpty(result.repositories[0].name) ? "<null>" : result.repositories[0].name);
      else if (1 < result.repositories.Length)
        s = result.repositories.Length.ToString() + " respositories found; repositories[0].name = " + (String.IsNullOrEmpty(result.repositories[0].name) ? "<null>" : result.repositories[0].name) + ", repositories[1].name = " + (String.IsNullOrEmpty(result.repositories[1].name) ? "<null>" : result.repositories[1].name);
      else
        s = "";

      Log.LogDebug0("LoggingVaultProvider.GetRepositories(userUid=" + userUid +
                    ") returning " + s);
      return result;
    }

    /// <summary>
    /// Both the user id and the repository name are required, and the result is rendered by
    /// RepositoryToStr.
    /// </summary>
    public override Repository CreateRepository(string userUid, string repositoryname)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(repositoryname))
        throw new ArgumentNullException("repositoryname");

      Repository result = UnderlyingVaultProvider.CreateRepository(userUid, repositoryname);
      Log.LogDebug0("LoggingVaultProvider.CreaCreateRepositoryteFolder(userUid=" +
                    userUid +
                    ", repositoryname=" +
                    repositoryname +
                    ") returning " + RepositoryToStr(result));
      return result;
    }


    /// <summary>
    /// uid is required together with userUid.
    /// </summary>
    public override Job GetJob(string userUid, string uid)
    {
      // Validation
      if (String.IsNullOrEmpty(userUid))
        throw new ArgumentNullException("userUid");

      if (String.IsNullOrEmpty(uid))
        throw new ArgumentNullException("uid");

      Job result = UnderlyingVaultProvider.GetJob(userUid, uid);
      // A null job is logged as "<NULL>" and returned unchanged, so callers still see the null.
      if (result == null)
      {
        Log.LogDebug0("LoggingVaultProvider.GetJob(userUid=" + userUid +
                      ", uid=" + uid +
                      ") returning <NULL>");
      }
      else
      {
        // The link is optional. When it is present, its rel and body are shown, with empty parts
        // printed as "<NULL>". When it is absent, the whole link shows as "<NULL>".
        String linkStr = "<NULL>";
        if (result.link != null)
          linkStr = "rel=" + (String.IsNullOrEmpty(result.link.rel) ? "<NULL>" : result.link.rel) +
                    ", body=" + (String.IsNullOrEmpty(result.link.body) ? "<NULL>" : result.link.body);

        Log.LogDebug0("LoggingVaultProvider.GetJob(userUid=" + userUid +
          ", uid=" + uid +
          ") returning Job(uid=" + (String.IsNullOrEmpty(result.uid) ? "<NULL>" : result.uid) +
          ", status=" + (String.IsNullOrEmpty(result.status) ? "<NULL>" : result.status) +
          linkStr +
          ")");
      }
      return result;
    }


    /// <summary>
    /// Takes only an account name and no userUid. The result is logged through its own ToString.
    /// </summary>
    public override VaultUser TESTGetUserDetails(string accountName)
    {
      // Validation
      if (String.IsNullOrEmpty(accountName))
        throw new ArgumentNullException("accountName");

      VaultUser result = UnderlyingVaultProvider.TESTGetUserDetails(accountName);
      Log.LogDebug0("LoggingVaultProvider.TESTGetUserDetails(accountName=" + accountName + ") returning " + result.ToString());
      return result;
    }

    /// <summary>
    /// Both the account name and the password are required. The password is forwarded unchanged but
    /// never written to the log, which shows "***" in its place.
    /// </summary>
    public override UserAuth TESTAuthenticateUser(string accountName, string password)
    {
      // Validation
      if (String.IsNullOrEmpty(accountName))
        throw new ArgumentNullException("accountName");

      if (String.IsNullOrEmpty(password))
        throw new ArgumentNullException("password");

      UserAuth result = UnderlyingVaultProvider.TESTAuthenticateUser(accountName, password);
      Log.LogDebug0("LoggingVaultProvider.TESTAuthenticateUser(accountName=" + accountName +
                    ", password=***" +
                    ") returning " + result.ToString());
      return result;
    }

    /// <summary>
    /// Renders every profile field on one line for GetUserProfile's log. String fields that are
    /// null or empty print as "&lt;NULL&gt;", and repositoryCount is printed as a number.
    /// </summary>
    private string VaultUserToStr(VaultUser result)
    {
      StringBuilder sb = new StringBuilder();
      if (result == null)
      {
        sb.Append("<NULL>");
      }
      else
      {
        sb.Append("VaultUser(accountName=" + (String.IsNullOrEmpty(result.accountName) ? "<NULL>" : result.accountName) +
                    ", accountStatus=" + (String.IsNullOrEmpty(result.accountStatus) ? "<NULL>" : result.accountStatus) +
                    ", email=" + (String.IsNullOrEmpty(result.email) ? "<NULL>" : result.email) +
                    ", firstName=" + (String.IsNullOrEmpty(result.firstName) ? "<NULL>" : result.firstName) +
                    ", lastName=" + (String.IsNullOrEmpty(result.lastName) ? "<NULL>" : result.lastName) +
                    ", notificationMethod=" + (String.IsNullOrEmpty(result.notificationMethod) ? "<NULL>" : result.notificationMethod) +
                    ", phone=" + (String.IsNullOrEmpty(result.phone) ? "<NULL>" : result.phone) +
                    ", repositoryCount=" + result.repositoryCount.ToString() +
                    ", serviceLevel=" + (String.IsNullOrEmpty(result.serviceLevel) ? "<NULL>" : result.serviceLevel) +
                    ", uid=" + (String.IsNullOrEmpty(result.uid) ? "<NULL>" : result.uid));
        // usage is a nested object, so it is checked for null before allowed and total are read.
        if (result.usage == null)
          sb.Append(", usage = <NULL>");
        else
          sb.Append(", usage = (allowed=" + result.usage.allowed.ToString() + ", total=" + result.usage.total.ToString() + ")");
        sb.Append(")");
      }
      return sb.ToString();
    }

    /// <summary>
    /// Describes a change list as its count, then each entry with its index, type and detail. For
    /// example, two entries where the second is null give "Changes(change[] count=2, [0]=(type=X,
    /// detail=&lt;NULL&gt;), [1]=&lt;NULL&gt;)".
    /// </summary>
    private string ChangesToStr(Changes result)
    {
      StringBuilder sb = new StringBuilder();
      if (result == null)
      {
        sb.Append("<NULL>");
      }
      else
      {
        sb.Append("Changes(");
        if (result.change == null)
        {
          sb.Append("change=<NULL>");
        }
        else
        {
          sb.Append("change[] count=" + result.change.Length.ToString());
          // i counts every entry, null ones included, so the printed indexes match positions in
          // the array.
          int i = 0;
          foreach (Change chg in result.change)
          {
            if (chg == null)
            {
              sb.Append(", [" + i.ToString() + "]=<NULL>");
            }
            else
            {
              sb.Append(", [" + i.ToString() + "]=(type=" + (String.IsNullOrEmpty(chg.type) ? "<NULL>" : chg.type));
              // The detail's name and value are printed side by side inside the parentheses, each
              // replaced by "<NULL>" when empty.
              if (chg.detail == null)
                sb.Append(", detail=<NULL>");
              else
                sb.Append(", detail=(" + (String.IsNullOrEmpty(chg.detail.name) ? "<NULL>" : chg.detail.name) + (String.IsNullOrEmpty(chg.detail.value) ? "<NULL>" : chg.detail.value) + ")");
              sb.Append(")");
            }
            i++;
          }
        }
        sb.Append(")");
      }
      return sb.ToString();
    } //string ChangesToStr

    /// <summary>
    /// Reports only the number of files, and individual files are not described. FolderToStr uses
    /// it for a folder's files array.
    /// </summary>
    private string FilesToStr(VaultFile[] result)
    {
      StringBuilder sb = new StringBuilder();
      if (result == null)
      {
        sb.Append("<NULL>");
      }
      else
      {
        sb.Append("Files(count=" + result.Length.ToString() + ")");
      }
      return sb.ToString();
    }

    /// <summary>
    /// Reports the count, then appends the first element and, if present, the second as objects, so
    /// their text comes from Custom's own ToString rather than CustomToStr. Later elements are not
    /// shown.
    /// </summary>
    private string CustomsToStr(Custom[] result)
    {
      StringBuilder sb = new StringBuilder();
      if (result == null)
      {
        sb.Append("<NULL>");
      }
      else
      {
        sb.Append("Custom[] count=" + result.Length.ToString());
        if (0 < result.Length)
          sb.Append(result[0]);
        if (1 < result.Length)
          sb.Append(result[1]);
        sb.Append(")");
      }
      return sb.ToString();
    }

    /// <summary>
    /// Shows one custom attribute as its name and value. FolderToStr uses it for the folder's
    /// filesystemWinName.
    /// </summary>
    private string CustomToStr(Custom result)
    {
      StringBuilder sb = new StringBuilder();
      if (result == null)
      {
        sb.Append("<NULL>");
      }
      else
      {
        sb.Append("Custom(");
        sb.Append("name=" + (String.IsNullOrEmpty(result.name) ? "<NULL>" : result.name));
        sb.Append(", value=" + (String.IsNullOrEmpty(result.value) ? "<NULL>" : result.value));
        sb.Append(")");
      }
      return sb.ToString();
    } //string CustomToStr


    /// <summary>
    /// Reports only how many child folders there are, or "&lt;NULL&gt;" for a null array.
    /// </summary>
    private string FoldersToStr(VaultFolder[] result)
    {
      StringBuilder sb = new StringBuilder();
      if (result == null)
      {
        sb.Append("<NULL>");
      }
      else
      {
        sb.Append("count=" + result.Length.ToString());
      }
      return sb.ToString();
    } //string FoldersToStr

    /// <summary>
    /// Builds the folder description used by the RenameFolder and GetFolder log lines, combining
    /// ChangesToStr, FilesToStr, CustomToStr and FoldersToStr with the folder's own fields.
    /// </summary>
    private string FolderToStr(VaultFolder result)
    {
      StringBuilder sb = new StringBuilder();
      if (result == null)
      {
        sb.Append("<NULL>");
      }
      else
      {
        sb.Append("Folder(");
        sb.Append("changes=" + ChangesToStr(result.changes));
        sb.Append(", checksum=" + (String.IsNullOrEmpty(result.checksum) ? "<NULL>" : result.checksum));
        sb.Append(", deleted=" + result.deleted.ToString());
        sb.Append(", files=" + FilesToStr(result.files));
        sb.Append(", filesystemWinName=" + CustomToStr(result.filesystemWinName));
        sb.Append(", folders=" + FoldersToStr(result.folders));
        sb.Append(", name=" + (String.IsNullOrEmpty(result.name) ? "<NULL>" : result.name));
        sb.Append(", parentPath=" + (String.IsNullOrEmpty(result.parentPath) ? "<NULL>" : result.parentPath));
        sb.Append(", size=" + result.size.ToString());
        sb.Append(", versionCreated=" + result.versionCreated.ToString());
        sb.Append(")");
      }
      return sb.ToString();
    }

    /// <summary>
    /// Used by GetRepository and CreateRepository. The name falls back to "&lt;NULL&gt;", while
    /// lastModified and totalUsage are printed through their ToString.
    /// </summary>
    private string RepositoryToStr(Repository result)
    {
      StringBuilder sb = new StringBuilder();
      if (result == null)
      {
        sb.Append("<NULL>");
      }
      else
      {
        sb.Append("Repository(");
        sb.Append("name=" + (String.IsNullOrEmpty(result.name) ? "<NULL>" : result.name));
        sb.Append(", lastModified=" + result.lastModified.ToString());
        sb.Append(", totalUsage=" + result.totalUsage.ToString());
        sb.Append(")");
      }
      return sb.ToString();
    } //string RepositoryToStr
  }
}

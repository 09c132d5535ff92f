using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    /// <summary>
    /// Service Contract for REST
    /// </summary>
    [ServiceContract(Namespace = "http://dv.jalvaria.example/ns/1.5")]
    public interface IVault
    {
        /// <summary>
        /// Lists Users
        /// </summary>
        /// <param name="start"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "test/user?start={start}&size={size}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream TESTListUsers(string start, string size);

        /// <summary>
        /// Creates User in Vault
        /// </summary>
        /// <param name="accountname"></param>
        /// <param name="password"></param>
        /// <param name="phone"></param>
        /// <param name="email"></param>
        /// <param name="firstname"></param>
        /// <param name="lastname"></param>
        /// <param name="notificationmethod"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "test/user?accountName={accountname}&password={password}&phone={phone}&email={email}&firstName={firstname}&lastName={lastname}&notificationMethod={notificationmethod}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream TESTCreateUser(string accountname, string password, string phone, string email, string firstname, string lastname, string notificationmethod);

        /// <summary>
        /// Gets User Details
        /// </summary>
        /// <param name="useruid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "test/user/{useruid}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream TESTGetUserDetails(string useruid);

        /// <summary>
        /// Updates User in Vault
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="accountname"></param>
        /// <param name="password"></param>
        /// <param name="phone"></param>
        /// <param name="email"></param>
        /// <param name="firstname"></param>
        /// <param name="lastname"></param>
        /// <param name="notificationmethod"></param>
        /// <param name="accountstatus"></param>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "test/user/{useruid}?accountName={accountname}&password={password}&phone={phone}&email={email}&firstName={firstname}&lastName={lastname}&notificationMethod={notificationmethod}&accountStatus={accountstatus}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void TESTUpdateUser(string useruid, string accountname, string password, string phone, string email, string firstname, string lastname, string notificationmethod, string accountstatus);

        /// <summary>
        /// Deletes User
        /// </summary>
        /// <param name="useruid"></param>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "test/user/{useruid}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void TESTDeleteUser(string useruid);

        /// <summary>
        /// Authenticates User
        /// </summary>
        /// <param name="accountname"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "test/auth/user?accountName={accountname}&password={password}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream TESTAuthenticateUser(string accountname, string password);

        /// <summary>
        /// Gets User Profile
        /// </summary>
        /// <param name="useruid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetUserProfile(string useruid);

        /// <summary>
        /// Gets User usage
        /// </summary>
        /// <param name="useruid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/usage", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetUserUsage(string useruid);

        /// <summary>
        /// Updates User Profile
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="email"></param>
        /// <param name="firstname"></param>
        /// <param name="lastname"></param>
        /// <param name="password"></param>
        /// <param name="notificationmethod"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}?email={email}&firstName={firstname}&lastName={lastname}&password={password}&notificationMethod={notificationmethod}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream UpdateUserProfile(string useruid, string email, string firstname, string lastname, string password, string notificationmethod);

        /// <summary>
        /// Deletes User
        /// </summary>
        /// <param name="useruid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream DeleteUser(string useruid);

        /// <summary>
        /// Creates content in network storage
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="checksum"></param>
        /// <param name="size"></param>
        /// <param name="chunk"></param>
        /// <param name="filestream"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/content?checksum={checksum}&size={size}&chunk={chunk}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream CreateContent(string useruid, string checksum, string size, bool chunk, Stream filestream);

        /// <summary>
        /// Queries the availability of content in the storage network
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="checksum"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/content/query?checksum={checksum}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream QueryContent(string useruid, string checksum);

        /// <summary>
        /// Responds to a content-availability query in the content network
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/content/query/response", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream ChallengeResponse(string useruid, Stream body);

        /// <summary>
        /// The new repository's name comes from the "name" query parameter. The other repository
        /// routes use that name as the {repositoryname} path segment, so a name that cannot form a
        /// single URI segment cannot be reached through them.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository?name={repositoryname}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Stream CreateRepository(string useruid, string repositoryname);

        /// <summary>
        /// Retrieves all of the repositories owned by this user
        /// </summary>
        /// <param name="useruid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream ListRepositories(string useruid);

        /// <summary>
        /// Retrieve a single repository by its name.
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetRepositoryDetails(string useruid, string repositoryname);

        /// <summary>
        /// This reads the sync data of one repository. The literal "sync" segment after
        /// {repositoryname} separates this GET from GetRepositoryDetails.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/sync", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetSync(string useruid, string repositoryname);

        /// <summary>
        /// Update an existing repository
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="newrepositoryname"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}?name={newrepositoryname}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Stream UpdateRepository(string useruid, string repositoryname, string newrepositoryname);

        /// <summary>
        /// Deletes a repository
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/repository/{repositoryname}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        void DeleteRepository(string useruid, string repositoryname);

        #region Device to Vault APIs

        /// <summary>
        /// Creates snapshot of a folder contents
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="name"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/snapshot?name={name}&path={path}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream CreateSnapshot(string useruid, string repositoryname, string name, string path);

        /// <summary>
        /// Deletes a snapshot
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="snapshotuid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/repository/{repositoryname}/snapshot/{snapshotuid}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream DeleteSnapshot(string useruid, string repositoryname, string snapshotuid);

        /// <summary>
        /// Lists snapshots
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/snapshot", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream ListSnapshots(string useruid, string repositoryname);

        /// <summary>
        /// Gets a snapshot
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="snapshotuid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/snapshot/{snapshotuid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetSnapshot(string useruid, string repositoryname, string snapshotuid);

        /// <summary>
        /// The file path is a query parameter rather than a path segment. A {variable} segment in a
        /// UriTemplate matches exactly one segment, so a path that contains slashes could not sit
        /// there. The snapshot uid picks which captured state the file is read from.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/snapshot/{snapshotuid}/content?path={path}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetSnapshotFile(string useruid, string repositoryname, string snapshotuid, string path);

        /// <summary>
        /// Creates a folder in the repository
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="name"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/folder?name={name}&path={path}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream CreateFolder(string useruid, string repositoryname, string name, string path);

        /// <summary>
        /// Gets details about a folder
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="path"></param>
        /// <param name="versionuid"></param>
        /// <param name="showdeleted"></param>
        /// <param name="sort"></param>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/folder?path={path}&versionUid={versionuid}&showDeleted={showdeleted}&sort={sort}&start={start}&count={count}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetFolder(string useruid, string repositoryname, string path, string versionuid, string showdeleted, string sort, string start, string count);

        /// <summary>
        /// Gets details about a folder from repository path
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositorypath"></param>
        /// <param name="showdeleted"></param>
        /// <param name="sort"></param>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/folder?repositoryPath={repositorypath}&showDeleted={showdeleted}&sort={sort}&start={start}&count={count}&filter={filter}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetRepositoryFolder(string useruid, string repositorypath, string showdeleted, string sort, string start, string count, string filter);

        /// <summary>
        /// Deletes a folder.
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="path"></param>
        /// <param name="purge"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/repository/{repositoryname}/folder?path={path}&purge={purge}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream DeleteFolder(string useruid, string repositoryname, string path, bool purge);

        /// <summary>
        /// Uploads a file  
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="ayncUpload"></param>
        /// <param name="filestream"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/file?asyncSupported={ayncUpload}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream CreateFile(string useruid, string repositoryname, string ayncUpload, Stream filestream);

        /// <summary>
        /// Gets a file's metadata
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="path"></param>
        /// <param name="showdeleted"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/file?path={path}&showDeleted={showdeleted}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetFileMetadata(string useruid, string repositoryname, string path, string showdeleted);

        /// <summary>
        /// Gets a job
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/job?uid={uid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetJob(string useruid, string uid);

        /// <summary>
        /// Gets a file's contents
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="path"></param>
        /// <param name="versionuid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/file/content?path={path}&versionUid={versionuid}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetFileContent(string useruid, string repositoryname, string path, string versionuid);

        /// <summary>
        /// Deletes a file.
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="purge"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/repository/{repositoryname}/file?path={path}&purge={purge}", BodyStyle = WebMessageBodyStyle.Wrapped)]
        Stream DeleteFile(string useruid, string repositoryname, bool purge, string path);   
     

        /// <summary>
        /// Retrieves repository trash can
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="sort"></param>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <param name="deep"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/trash?sort={sort}&start={start}&count={count}&deep={deep}&filter={filter}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetRepositoryTrashCan(string useruid, string repositoryname, string sort, string start, string count, string deep, string filter);

        /// <summary>
        /// Gets all the trashcan objects of repository or all the repositories owned by this user
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="sort"></param>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <param name="deep"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/trash?repository={repositoryname}&sort={sort}&start={start}&count={count}&deep={deep}&filter={filter}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetTrashCan(string useruid, string repositoryname, string sort, string start, string count, string deep, string filter);

        /// <summary>
        /// Gets file delta signature used for syncing
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="path"></param>
        /// <param name="checksum"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/file/delta/signature?path={path}&checksum={checksum}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetFileDeltaSignature(string useruid, string repositoryname, string path, string checksum);

        /// <summary>
        /// Updates file delta
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="filestream"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/file/delta", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream UpdateFileDelta(string useruid, string repositoryname, Stream filestream);

        /// <summary>
        /// Gets zipped files
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositorypath"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/operations/zip?repositoryPath={repositorypath}&name={name}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream DownloadZip(string useruid, string repositorypath, string name);
        /// <summary>
        /// Move a file
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="sourcepath"></param>
        /// <param name="destinationpath"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/operations/move?source={sourcepath}&destination={destinationpath}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream MoveFile(string useruid, string repositoryname, string sourcepath, string destinationpath);

        /// <summary>
        /// Copy a file
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="sourcepath"></param>
        /// <param name="destinationpath"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/operations/copy?source={sourcepath}&destination={destinationpath}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream CopyFile(string useruid, string repositoryname, string sourcepath, string destinationpath);

        /// <summary>
        /// Restore a specified version
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="path"></param>
        /// <param name="versionuid"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/version/restore?path={path}&versionUid={versionuid}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream RestoreVersion(string useruid, string repositoryname, string path, string versionuid);

        /// <summary>
        /// Restores a version behind the current version
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/version/restorePrevious?path={path}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream RestorePreviousVersion(string useruid, string repositoryname, string path);

        /// <summary>
        /// Restores versions recursively behind the current version in a directory
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/repository/{repositoryname}/version/restorePreviousRescursively?path={path}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream RestorePreviousVersionRecursively(string useruid, string repositoryname, string path);

        /// <summary>
        /// List versions
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="path"></param>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/repository/{repositoryname}/version?path={path}&start={start}&count={count}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream ListVersions(string useruid, string repositoryname, string path, string start, string count);

        /// <summary>
        /// Delete a version
        /// </summary>
        /// <param name="useruid"></param>
        /// <param name="repositoryname"></param>
        /// <param name="path"></param>
        /// <param name="versionuid"></param>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/repository/{repositoryname}/version?path={path}&versionUid={versionuid}", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void DeleteVersion(string useruid, string repositoryname, string path, string versionuid);

        #endregion

        #region Share

        /// <summary>
        /// This lists the shares the user owns, while ListShareMemberships lists the shares the
        /// user has joined. The start, count and hideExpired values are strings and bind as null
        /// when left out.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/share?start={start}&count={count}&hideExpired={hideexpired}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetShares(string useruid, string start, string count, string hideexpired);

        /// <summary>
        /// The expiry date is taken as a raw string, so its format is settled wherever it is
        /// parsed, not here. Recipients may be given by email, by msisdn, or both. The shared item
        /// is named by a repository path rather than by repository name plus path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/share?repositoryPath={repositorypath}&description={description}&expirationDate={expirationdate}&email={email}&msisdn={msisdn}&password={password}&message={message}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream CreateShare(string useruid, string repositorypath, string description, string expirationdate, string email, string msisdn, string password, string message);

        /// <summary>
        /// This reads a single owned share by uid, scoped under the owning user's path.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/share/{shareuid}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetShare(string useruid, string shareuid);

        /// <summary>
        /// One call can add and remove recipients by email and by msisdn, and can also change the
        /// description, path, expiry, message and password. Any parameter left out of the query
        /// binds as null. Placeholders bind to parameters by name, not by position, so the order of
        /// the signature need not follow the template.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/share/{shareuid}?description={description}&path={path}&addEmail={addemail}&removeEmail={removeemail}&addMsisdn={addmsisdn}&removeMsisdn={removemsisdn}&expirationDate={expirationdate}&message={message}&password={password}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream UpdateShare(string useruid, string shareuid, string description, string path, string addemail, string removeemail, string addmsisdn, string removemsisdn, string expirationdate, string message, string password);

        /// <summary>
        /// This removes an owned share and returns no body. The leave operation for members is
        /// LeaveShare on the sharemembership path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/share/{shareuid}", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void DeleteShare(string useruid, string shareuid);

        /// <summary>
        /// A POST to the sharemembership path joins a share, and a DELETE to the same path with
        /// only shareUid leaves it. The invite key and password travel as query parameters.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "user/{useruid}/sharemembership?shareUid={shareuid}&inviteKey={invitekey}&password={password}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream JoinShare(string useruid, string shareuid, string invitekey, string password);

        /// <summary>
        /// This is the counterpart of JoinShare on the same path. It uses DELETE and needs only the
        /// share uid, and it returns nothing.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "user/{useruid}/sharemembership?shareUid={shareuid}", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void LeaveShare(string useruid, string shareuid);

        /// <summary>
        /// Paging and filtering arrive as strings, so any parsing of start, count and hideExpired
        /// happens in the implementation. A query parameter left out of the request binds as null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/sharemembership?start={start}&count={count}&hideExpired={hideexpired}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream ListShareMemberships(string useruid, string start, string count, string hideexpired);

        /// <summary>
        /// This has the same verb and path as ListShareMemberships; the two differ only in their
        /// query parameters (shareUid versus start, count and hideExpired). Renaming a query name
        /// here or there changes which request reaches which method.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "user/{useruid}/sharemembership?shareUid={shareuid}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetShareMemberships(string useruid, string shareuid);

        /// <summary>
        /// The share routes hang off "share/{shareuid}" with no user segment, so the share uid
        /// alone selects the share. Unlike the repository routes, the file path goes in the query
        /// string.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "share/{shareuid}/file?path={path}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetShareMetadata(string shareuid, string path);

        /// <summary>
        /// This streams a file's bytes from a share. The file is chosen by a query path, as in
        /// GetShareMetadata.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "share/{shareuid}/file/content?path={path}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetShareContent(string shareuid, string path);

        /// <summary>
        /// This lists a folder inside a share. The sort, start and count values are strings, so
        /// parsing them and applying defaults happens in the implementation, and any value left out
        /// binds as null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "share/{shareuid}/folder?path={path}&sort={sort}&start={start}&count={count}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetShareFolder(string shareuid, string path, string sort, string start, string count);

        /// <summary>
        /// The return type is Stream, so WCF writes the stream's bytes as they stand and the XML
        /// response format does not shape the reply. The same holds for every Stream-returning
        /// operation here. The path picks what part of the share goes into the zip.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "share/{shareuid}/zip?path={path}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetShareZip(string shareuid, string path);


        #region Share Auth
        /// <summary>
        /// The template has no {useruid} placeholder, and the body style is Bare. WCF therefore
        /// binds useruid from the request body rather than from the URI, so callers must send it as
        /// the body. The share uid, invite key and password travel in the query string. This
        /// template also begins with a slash, while every other template in this contract is
        /// written without one.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/auth/share?shareUid={shareuid}&inviteKey={invitekey}&password={password}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream AuthShare(string useruid, string shareuid, string invitekey, string password);

        #endregion
        #endregion
    }
}

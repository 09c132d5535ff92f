using System;
using System.Collections.Generic;
using System.IO;
using Infrastructure.RESTModel.DV;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite;
using JalvaRia.Common;
namespace JalvaRia.SyncDrive.Application.TaskModel
{
    /// <summary>
    /// Main application class. Singleton.
    /// </summary>
    public class Exec
    {
        private static bool _allowComms = true;
        private static Exec _current = new Exec();
        private static bool _useTestAuth = false;
        private static string _productName;
        private static MySubject _mySubject = new MySubject();
        private static EventLogger _eventLogger = new EventLogger();
        private static ICredentialsProvider _credentialsProvider = null;

        public static bool IsExiting { get; set; }
        public static bool Activated { get; set; }
        public static RepositoryCollection Repositories { get; set; }

        public static ICredentialsProvider CredentialsProvider
        {
            get
            {
                return _credentialsProvider;
            }
            set
            {
                if (null != _credentialsProvider)
                {
                    // The old provider is only dropped, not disposed; the setter just replaces the
                    // reference.
                    _credentialsProvider = null;
                }

                _credentialsProvider = value;
            }
        }

        /// <summary>
        /// Gets the current Exec instance.
        /// </summary>
        public static Exec Current
        {
            get
            {
                return _current;
            }
        }

        public static bool AllowComms
        {
            get
            {
                return _allowComms;
            }
        }
        #region "Managers"
        public static ApplicationDirector ApplicationDirector { get; set; }
		public static DomainDirector DomainDirector { get; private set; }
        public static InfrastructureDirector InfrastructureDirector { get; private set; }
		public List<ILayerDirector> LayerDirectors {get;private set;}
		#endregion

        static Exec()
        {
			// The order of this list is the order Initialize and Dispose run over the layers:
			// domain, then infrastructure, then application.
			Current.LayerDirectors = new List<ILayerDirector>();
			Current.LayerDirectors.Add(DomainDirector.GetCurrent());
			Current.LayerDirectors.Add(InfrastructureDirector.GetCurrent());
			Current.LayerDirectors.Add(JalvaRia.SyncDrive.Application.TaskModel.ApplicationDirector.GetCurrent());
        }

        private static bool CheckIfAlreadyRunning()
        {
            bool processRunning = false;

            try
            {
                if (InfrastructureDirector.ThreadingManager.ProcessAlreadyRunning())
                    processRunning = true;
            }
            catch (Exception ex)
            {
                Log.LogDebug0("Exception showing v_Drive" + ex.Message);
                Log.LogDebug0("Assume the worst, return true");
                // Any failure of the running-process check counts as "already running", so this
                // instance never starts a second full initialization on uncertain information.
                processRunning = true; //Assume the worst
            }

            return processRunning;
        }

        public static void LockEventStream()
        {
            _mySubject.Initialized = true;
        }

        /// <summary>
        /// Initializes the application. 
        /// </summary>
        /// <param name="Args">The args that may contain COMMAND LINE options.</param>
        public static bool Initialize(string[] Args, ILogging logging, string productName, string version)
        {
            if (logging == null)
                throw new ArgumentNullException("No Logging");

			// Initialize logging/debugging first
            Log.Logging = logging;
            // The minifilter manager gets the logger before the installation check, so a failure
            // from here on can already be logged.
            DomainDirector.MinifilterCommsManager.Logging = logging;

            if (!HasInstallationCompleted())
                throw new ExecException(InconsistentStateReason.InstallationIncomplete);

			//ApplicationDirector.PathManager allows for DEBUG builds to be run alongside a production version
            RegistryProvider.SyncDriveRootKey = PathManager.GetRegistryPath();

            //Check if app already running
            bool alreadyRunning = CheckIfAlreadyRunning();

            // Only the first instance sets up layers, the drive and credentials; a second instance
            // only forwards its arguments and shows the drive.
            if (!alreadyRunning)
            {
				// Initialize environment
                if (String.IsNullOrEmpty(productName))
                    throw new ArgumentNullException("Empty ProductName");

                _productName = productName;

                InfrastructureDirector.ThreadingManager.SetThreadName("Main Thread");

				// Initialize registry access
                RegistryProvider rh = null; //needed outside this method block
                LoggingAndRegistryInitialize(ref rh);

                Log.LogInformation(">>>>>>>>>>>> " + productName + " starting, version: " + version);
                Log.LogDebug2("Registry root key is: " + RegistryProvider.SyncDriveRootKey);

                // Log list of registered shell extensions
                LogListOfRegisteredShellExtensions(rh);
				// The event logger subscribes before the layer directors initialize, so events
				// raised during layer setup are logged.
				_mySubject.Subscribe(_eventLogger);

				//Initialize all Layers (OO abstraction of Dll class) and their managers
				Current.LayerDirectors.ForEach(u => u.Initialize(_mySubject,_mySubject));

                // At this point we are "open for business" so to speak

                // process command line
                Application.TaskModel.ApplicationDirector.CommandLineManager.ParseCommandLine(Args);
                Log.LogInformation("Development mode is " + (Application.TaskModel.ApplicationDirector.CommandLineManager.DevelopmentMode ? "On" : "Off"));

                // create the Disk
                InfrastructureDirector.DiskManager.CreateVDrive(Application.TaskModel.ApplicationDirector.PathManager.GetDrivePath());

                InfrastructureDirector.PersistenceManager.RetrieveCredentials();

                InfrastructureDirector.ThreadingManager.SetCulture(InfrastructureDirector.PersistenceManager.Registry.Culture);

                if (!DomainDirector.NetworkAccessManager.IsConnected)
                {
					//The only offline state we will allow during blocking configuration/login of a new use
                    if (InfrastructureDirector.PersistenceManager.Registry.FirstRun)
                        throw new ExecException(InconsistentStateReason.NoNetworkDuringConfiguration);

                    Log.LogDebug0("No network connections available. Starting OFFLINE.");
                    // StartedOffline later makes Activate skip online activation and take the
                    // quota from the cached usage.
                    DomainDirector.NetworkAccessManager.StartedOffline = true;
                }
            }

            PostConfigurationInitialization(Args, alreadyRunning);

            return alreadyRunning;
        }

		public static bool PostConfigurationInitialization(String[] Args, bool alreadyRunning)
		{
			if (!alreadyRunning)
			{
                Application.TaskModel.ApplicationDirector.AppUpdateManager.RetrieveConfiguration(DomainDirector.NetworkAccessManager.StartedOffline); 

				Application.TaskModel.ApplicationDirector.USBModemManager.Activate();
			}

			// drag n drop
			ApplicationUtilities.DragAndDropFiles(Args);

			// A second launch with no arguments just brings up the drive window; launched with
			// arguments, the arguments go to drag and drop instead.
			if ((Args.Length == 0) && alreadyRunning)
			{
                Log.LogDebug0("Exec Showing VDrive");
				ApplicationUtilities.ShowVDrive();
			}

			return true;
		}

        private static void LogListOfRegisteredShellExtensions(RegistryProvider rh)
        {
            string overlayitems = "";
            int cnt = rh.IterateShellOverlayIds(ref overlayitems);
            Log.LogDebug2("Shell overlayitem count is: " + cnt);
            Log.LogDebug2("Overlayitems are: " + overlayitems);
        }

        public static IDisposable Subscribe(IObserver<IFeatureEvent> observer)
        {
            return _mySubject.Subscribe(observer);
        }

        private static void LoggingAndRegistryInitialize(ref RegistryProvider rh)
        {
            #region Logging and Registry

            // These initial inits are dependent on the creation order of Exec.cs
            rh = new RegistryProvider();
            Log.PipeName = "SDC";

            // The flush runs before the registry settings are applied, so anything already
            // buffered goes out under the earlier logging settings.
            Log.PeriodicFlush(null);
            Log.LogToFile = rh.LogToFile;
            Log.LogToPipe = rh.LogToPipe;
            Log.LogLevel = rh.LogLevel;

            // The Unix epoch works as "never modified", so the next vault comparison treats all
            // remote content as newer.
            rh.LastVaultModified = new DateTime(1970, 1, 1);
            #endregion
        }
        /// <summary>
        /// Shuts down the application gracefully, freeing resources and like. 
        /// </summary>
        public static void Shutdown()
        {
            // Deactivation comes before the layers are disposed, and credentials are stored after
            // threads stop, so the saved state matches the final vault state.
            DeActivate();
            // Marking the subject deactivated before disposal stops events from going out while
            // the layers tear down.
            _mySubject.Deactivated = true;

			Current.LayerDirectors.ForEach(u => u.Dispose());

            Log.LogDebug0("Storing credentials");
            InfrastructureDirector.PersistenceManager.StoreCredentials();

            // save statistics
            WireStatistics.Instance.LogStatistics(Log.Logging);

            Log.LogInformation("Application terminated normally");
        }

        public static bool HasInstallationCompleted()
        {
			//Cannot use PathManager in Exec ctor, its not created yet.
            string location = System.Reflection.Assembly.GetExecutingAssembly().Location;
			// The check is built from this assembly's own location because the path helpers are
			// not yet available when this runs.
			FileInfo fi = new FileInfo(location);
			// The backslash separator is literal, so this path is built for Windows.
			string stubDllPath = fi.DirectoryName + "\\UX.InteractionModel.ShellExt64-NEW.dll";
			
			// A leftover "-NEW" shell extension beside the assembly means a staged replacement was
			// never swapped in, so installation counts as incomplete while that file exists.
			return !File.Exists(stubDllPath);
        }
		private static void InitializeVaultProvider()
		{
            Log.LogInformation("Connecting to Vault server");

			IVaultProvider vault=null;
			IVaultExtensionsProvider vaultExt=null;
			try
			{
				IRequestAuthentication authhandler = new Reauthenticate();
				vault = new Vault(InfrastructureDirector.PersistenceManager.Configuration,
										  Path.GetTempPath(), ApplicationDirector.AuthManager.Auth.Cookie,
										  authhandler,
										  Log.Logging,
										  WireStatistics.Instance);


                vaultExt = new VaultExtensions(InfrastructureDirector.PersistenceManager.Configuration,
                                          ApplicationDirector.AuthManager.Auth.Cookie,
                                          authhandler,
                                          Log.Logging,
                                          WireStatistics.Instance);

                // The playlists fetch doubles as a live request on the extensions endpoint; a
                // failure here goes to the same catch blocks as the vault connection.
                VaultExtensionPlaylists playlists = vaultExt.GetPlaylists(ApplicationDirector.AuthManager.UserAuth.lcid);

                // Everyone downstream gets the logging wrapper, not the raw vault, so every vault
                // call goes through it.
                IVaultProvider loggingVault = new LoggingVaultProvider(vault);
                DomainDirector.ProviderManager.Vault = loggingVault;
                // An auth failure on either the vault or the extensions re-authenticates.
                loggingVault.OnAuthChange += new AuthChangeHandler(ApplicationDirector.AuthManager.OnAuthChange);
                DomainDirector.ProviderManager.VaultExtensions = vaultExt;
                vaultExt.OnAuthChange += new AuthChangeHandler(ApplicationDirector.AuthManager.OnAuthChange);
			}
			catch (DVConnectionException dvEx)
			{
				Log.LogError("Unable to connect to Vault server", dvEx);
				Log.LogFatal("Application terminated abnormally");
				throw new ExecException(InconsistentStateReason.VaultServerUnreachable);
			}
			catch (Exception e)
			{
				Log.LogError("Error connecting to Vault server", e);
				Log.LogFatal("Application terminated abnormally");
				throw new ExecException(InconsistentStateReason.VaultServerMalfunction);
			}
		}

		private static void InitializeRepositories()
		{

			#region Repository
			// Get repositories from the vault
			try
			{
                Log.LogInformation("Attaching Repository");
				RepositoryCollection repos = DomainDirector.ProviderManager.Vault.GetRepositories(ApplicationDirector.AuthManager.UserAuth.lcid);
				Exec.Repositories = repos;

				// Hand the repositories back to the VaultManager to create a watch folder collection from the ones that exist on the local disk.
                // NOTE: application architecture for repositories doesn't currently really support more than one repository
                DomainDirector.WatchedFoldersCollection.AddRepositories(repos, InfrastructureDirector.PersistenceManager.Configuration.GetDefaultRepositoryName());
			}
			catch (Exception rex)
			{
				// Over-quota is found by looking for the status code text in the message, so it
				// depends on how the exception message is worded.
				if (rex.Message.Contains("413")) // StatusEntityTooLarge
				{
					Log.LogError("Unable to attach Repository - over quota", rex);
					Log.LogFatal("Application terminated abnormally");
					throw new ExecException(InconsistentStateReason.VaultServerOverQuota);
				}
                // When the server reports the repository already exists, startup goes on with only
                // the default repository name and no collection; Exec.Repositories keeps whatever
                // it held before.
                if (rex.InnerException != null && rex.InnerException.Message.ToLower().Contains("repository already exists"))
                {
                    Log.LogInformation("Creating Repository: " + InfrastructureDirector.PersistenceManager.Configuration.GetDefaultRepositoryName());
                    // Passing null in place of the collection leaves the watched folders to be
                    // built from the default repository name.
                    DomainDirector.WatchedFoldersCollection.AddRepositories(null, InfrastructureDirector.PersistenceManager.Configuration.GetDefaultRepositoryName());
                }
				else
				{
					Log.LogError("Error attaching Repository", rex);
					Log.LogFatal("Application terminated abnormally");
					throw new ExecException(InconsistentStateReason.RepositoryAttachmentFailure);
				}
			}
			#endregion
		}

		private static void InitializeUsage()
		{
			#region Usage
			// At this point, we're probably connected, so from this point, the usage info is available.

			Usage usage;
			// _useTestAuth is always false in this class, so the profile call is the branch that
			// runs.
			if (_useTestAuth)
				usage = DomainDirector.ProviderManager.Vault.TESTGetUserDetails(ApplicationDirector.AuthManager.UserAuth.lcid).usage;
			else
				usage = DomainDirector.ProviderManager.Vault.GetUserProfile(ApplicationDirector.AuthManager.UserAuth.lcid).usage;

			// Store last retrieved locale specific phrase
            InfrastructureDirector.PersistenceManager.CacheUsage(ref usage);

			#region Minifilter
			//Pass in local disk quota and used space values to the minifilter kernel driver here
			string errorstring = "";
			uint errorcode = 0;
			DomainDirector.MinifilterCommsManager.SetUsage(_productName, usage, out errorcode, out errorstring);
			// Any non-zero code from the kernel driver is fatal, because without the quota the
			// driver cannot enforce local disk limits.
			if (errorcode != 0)
			{
				throw new InitializationException("MINIFILTER");
			}
			#endregion

			#endregion
		}

		private static void InitializeUsageOffline()
		{
			#region Usage Offline

			// This does nothing after an online start; the quota was already pushed by
			// InitializeUsage.
			if (DomainDirector.NetworkAccessManager.StartedOffline)
			{
				Usage usage = null;
				try
				{
					usage = InfrastructureDirector.PersistenceManager.RetrieveCachedUsage();
				}
				catch (Exception)
				{
					throw new ExecException(InconsistentStateReason.NoMainDbCachedUsage);
				}

				// With no cached usage there is no quota to hand the driver, so an offline start
				// cannot go on.
				if (usage == null)
				{
					throw new ExecException(InconsistentStateReason.NoMainDbCachedUsage);
				}

				#region Minifilter
				//Pass in local disk quota and used space values to the minifilter kernel driver here
				string errorstring = "";
				uint errorcode = 0;
				DomainDirector.MinifilterCommsManager.SetUsage(_productName, usage, out errorcode, out errorstring);
				if (errorcode != 0)
				{
					throw new InitializationException("MINIFILTER");
				}
				#endregion
			}
			#endregion
		}

		private static void InitializeMapDrive()
		{
			#region Map drive

            // Map the drive to the repository and touch the disk so explorer won't show an "insert disk" window
            Log.LogInformation("Mapping virtual drive");
            string letter = InfrastructureDirector.PersistenceManager.Registry.DefaultDrive;

            string executingPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // IntPtr.Size tells whether this is a 32-bit (4) or 64-bit (8) process, and the shell
            // extension loaded must match that bitness.
            string userNamespaceHandler = executingPath + "\\" + (IntPtr.Size == 4 ? "UX.InteractionModel.ShellExt32.dll" : "UX.InteractionModel.ShellExt64.dll");

            if (!DomainDirector.MappedDriveManager.MapDrive(letter, InfrastructureDirector.DiskManager.DriveFolderUnderAppData, userNamespaceHandler, ApplicationConstants.ICON_INDEX, Exec._productName))
            {
                Log.LogError("Failed to map virtual drive");
                Log.LogFatal("Application terminated abnormally");
                throw new ExecException(InconsistentStateReason.DriveMappingFailure);
            }

            // A cached quota is pushed as soon as the drive is mapped, so limits apply before the
            // server is reached.
            if (null != InfrastructureDirector.PersistenceManager.RetrieveCachedUsage())
            {
                Usage usage = InfrastructureDirector.PersistenceManager.RetrieveCachedUsage();
                string errorstring = "";
                uint errorcode = 0;
                DomainDirector.MinifilterCommsManager.SetUsage(_productName, usage, out errorcode, out errorstring);
                if (errorcode != 0)
                {
                    throw new InitializationException("MINIFILTER");
                }
            }

            // Local help is skipped on a first run, before the user has finished configuring.
            if (InfrastructureDirector.PersistenceManager.Configuration.DeployLocalHelp && !InfrastructureDirector.PersistenceManager.Registry.FirstRun)
                new HelpInstaller(Log.Logging, DomainDirector.ProviderManager.DB, DomainDirector.MappedDriveManager.DriveLetter, executingPath)
                    .Install();

			#endregion
		}

		public static bool ActivateOnlineComponents()
		{
			if (LoginStates.Authenticated == ApplicationDirector.AuthManager.UserLogin(_credentialsProvider, false))
			{
				// Activate already maps the drive when cached usage exists; this branch maps it
				// only when there is none, so it is mapped exactly once on either path.
				if (null == InfrastructureDirector.PersistenceManager.RetrieveCachedUsage())
				{
					InitializeMapDrive();
				}

				DomainDirector.ProviderManager.UserAuth = ApplicationDirector.AuthManager.UserAuth;
				// The provider needs UserAuth set just before it, and usage and repositories both
				// read through this vault, so these steps must keep this order.
				InitializeVaultProvider();

				InitializeUsage();
				InitializeRepositories();

				DomainDirector.SyncDriveEngine.Activate(InfrastructureDirector.PersistenceManager.Configuration.IdleTimeBackoff,
					InfrastructureDirector.PersistenceManager.Configuration.GetProcessingRetryPeriodInSeconds(),
					DomainDirector.ProviderManager.DB, DomainDirector.ProviderManager.Vault, DomainDirector.ProviderManager.RegistryHandler,
					ApplicationDirector.AuthManager.UserAuth,
					InfrastructureDirector.PersistenceManager.Configuration.MediaUploadLimit);
				return true;
			}
			else
			{
				// A failed sign-in unmaps the drive so no stale drive stays visible with no
				// session behind it.
				DomainDirector.MappedDriveManager.UnMapDrive();
				return false;
			}
		}

        public static bool Activate(ICredentialsProvider credentialsProvider)
        {
            ApplicationDirector.LoginStatusManager.Activate();
            // The auth and engine handlers are attached before any sign-in below, so the first
            // login or usage change is not missed.
            ApplicationDirector.AuthManager.OnUserLoggedOut += new AuthManager.UserLoggedOut(AuthManager_OnUserLoggedOut);
            ApplicationDirector.AuthManager.OnUserLoggedIn += new AuthManager.UserLoggedIn(AuthManager_OnUserLoggedIn);
            ApplicationDirector.AuthManager.OnUserReauthenticated += new AuthManager.UserReauthenticated(AuthManager_OnUserReauthenticated);

            DomainDirector.SyncDriveEngine.OnUsageChanged += new VaultBase.UsageChanged(OnUsageChanged);
            DomainDirector.SyncDriveEngine.OnFirstSyncComplete += new SyncDriveEngine.FirstSyncComplete(OnFirstSyncComplete);

            _credentialsProvider = credentialsProvider;

            // The database path has to be set before DBAccess is built from it.
            DomainDirector.ProviderManager.DBName = PathManager.GetDBPath();
            DBAccess databaseAccess = new DBAccess(DomainDirector.ProviderManager.DBName, Log.Logging);


            DomainDirector.ProviderManager.Activate(	InfrastructureDirector.PersistenceManager.Registry, 
														PathManager.GetDBPath(),
														new DBQueueProvider(), 
														databaseAccess);

			//Get the current drive letter so it can be used for folder updates
            DomainDirector.MappedDriveManager.Activate(InfrastructureDirector.DiskManager.DriveFolderUnderAppData);

            

            //Check if the components need to be initialized offline.
            if (null != InfrastructureDirector.PersistenceManager.RetrieveCachedUsage())
            {
                InitializeMapDrive();
            }
			
            if (!DomainDirector.NetworkAccessManager.StartedOffline)
            {
                // Online activation stops here if sign-in fails; offline starts go straight to the
                // cached usage.
                if (!ActivateOnlineComponents())
                    return false;
            }

            InitializeUsageOffline();

            DomainDirector.BackupManager.Activate(	DomainDirector.ProviderManager.DB,
													new BackupManager.WatcherAdded(DomainDirector.WatchedFoldersCollection.HandleWatcherAddedEvent),
													new BackupManager.WatcherRemoved(DomainDirector.WatchedFoldersCollection.HandleWatcherRemovedEvent),
													new BackupManager.WatcherListChanged(DomainDirector.WatchedFoldersCollection.HandleWatcherListChangedEvent),
                                                    DomainDirector.ProviderManager.Queue);

            // Wiring of watcher added and removed args
            databaseAccess.OnRootStatus += new DBAccess.RootStatusHandler(DomainDirector.MappedDriveManager._db_OnRootStatus);
            DomainDirector.BackupManager.OnWatcherRemoved += new BackupManager.WatcherRemoved(BackupManager_OnWatcherRemoved);

            //Kick thigns off
            if (!DomainDirector.ProviderManager.IsInitialized)
            {
                Log.LogError("Error opening persistence database");
                Log.LogFatal("Application terminated abnormally");
                throw new ExecException(InconsistentStateReason.BadPersistenceAccess);
            }

            if (InfrastructureDirector.PersistenceManager.Registry.FirstRun)
            {
                // Recreates the database on first run if needed
                if (System.IO.File.Exists(PathManager.GetDBPath())) DomainDirector.ProviderManager.RecreateDB();
            }

			// Make sure the wathced directory exists - "CreateDirectory() does not throw an exception if the directory or file already exists."
			// Watch the sync directory
            DomainDirector.WatchedFoldersCollection.CreateSyncDriveWatchedFolder();
            // Watchers stored in the database are loaded after the sync folder exists, so the sync
            // folder is always watched.
            DomainDirector.WatchedFoldersCollection.ConsumeWatchers(DomainDirector.ProviderManager.DB.GetWatchers());

			// process command line after login
			// some commands depend on vault / backup data to be there for date / file comparison
            Application.TaskModel.ApplicationDirector.CommandLineManager.ProcessCommandLinePostLogin();

			// query the db and update the corresponding folders in the virtual drive root
			// after the backup folder with all of its children has been added
			// we need to determine one more thing; if the upload queue is empty or not; that is if any files are pending
			// also perform the token -> full path conversions on file paths in the queue db
            DomainDirector.MappedDriveManager.UpdateAllFoldersForCurrentDriveLetter();
            // A partial download left by a folder move while running is reset before
            // reconciliation, so it does not count as complete.
            DomainDirector.ProviderManager.DB.ResetPartialDownload();		// folder moved while running
            DomainDirector.ProviderManager.DB.PurgeTempFiles();


            // The pending total has to be in place before ReconcileFolders and watching start,
            // since both run with the current queue state.
            DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk = DomainDirector.ProviderManager.DB.SumTotalOfPendingFilesOnDisk();
            DomainDirector.WatchedFoldersCollection.ReconcileFolders();
            DomainDirector.WatchedFoldersCollection.StartWatchingFolders(false);

            DomainDirector.NetworkAccessManager.IsInitialized = true;

            // SyncDrive Explorer communications
            DomainDirector.ExplorerCommsManager.Activate(1, new OSPipeFactory());

            // With a USB modem connected, communications start disabled.
            if (ApplicationDirector.USBModemManager.DeviceConnected)
            {
                DomainDirector.NetworkAccessManager.DisableComms();
            }
            else
            {
                DomainDirector.NetworkAccessManager.EnableComms();
            }

            Activated = true;
            // From now on the start may go offline and the local help is installed.
            InfrastructureDirector.PersistenceManager.Registry.FirstRun = false;
            return Activated;
        }

        /// <summary>
        /// Updates the shell icon overlay when the last watcher is removed.
        /// The last watched may need to be removed because repository was removed. 
        /// Note: when the last watcher is removed the shell overlay is no longer correct for the last state
        /// </summary>
        /// <param name="entity"></param>
        private static void BackupManager_OnWatcherRemoved(WatcherEntity entity)
        {
            // recalculate the root status directly, because there is no other event that will update the status
            DomainDirector.MappedDriveManager._db_OnRootStatus(DomainDirector.ProviderManager.DB.GetPrevailingFileStatus());
        }

        public static void DeActivate()
        {
			//1. Stop service threads
			//2. Letting threads finish, which may require another flush, since our first flush may have missed changes.
			//3. Store persistence data AFTER the threads have terminated so changes in the vault are reflected in the registry.
            DomainDirector.WatchedFoldersCollection.StopWatchingFolders();
            DomainDirector.SyncDriveEngine.StopProcessing();
            DomainDirector.SyncDriveEngine.StopPollingTheVault();

            DomainDirector.ProviderManager.DB.ResetPartialDownload();
			
			DomainDirector.MappedDriveManager.UnMapDrive();
        }



        private static void AuthManager_OnUserLoggedOut()
        {
            DomainDirector.NetworkAccessManager.DVSessionActive = ApplicationDirector.AuthManager.SessionActive;
            DomainDirector.NetworkAccessManager.DisableComms();
        }

        private static void AuthManager_OnUserLoggedIn()
        {
            // A drive remap and full re-init happen only when a different user (lcid) signs in;
            // the same user signing in again only turns comms back on.
            if (null != DomainDirector.ProviderManager.UserAuth && DomainDirector.ProviderManager.UserAuth.lcid != ApplicationDirector.AuthManager.UserAuth.lcid)
            {
                // The old user's drive is unmapped first so the new user's mapping does not clash
                // with it.
                DomainDirector.MappedDriveManager.UnMapDrive(); //Needed when logging in a different user without reboing.
                
				InitializeMapDrive();

                DomainDirector.ProviderManager.UserAuth = ApplicationDirector.AuthManager.UserAuth;
                DomainDirector.WatchedFoldersCollection.TotalOfPendingFilesOnDisk = DomainDirector.ProviderManager.DB.SumTotalOfPendingFilesOnDisk();

                InitializeVaultProvider();

                InitializeUsage();
                InitializeRepositories();

                DomainDirector.MappedDriveManager.BroadcastDriveCapacity();

				// Replace Auth and managers those, those lie in domain and have member copies of vault and db stuff upon activation. 
				DomainDirector.SyncDriveEngine.Vault = DomainDirector.ProviderManager.Vault;
                DomainDirector.SyncDriveEngine.SyncRespository = DomainDirector.WatchedFoldersCollection.SyncRepository;
                DomainDirector.SyncDriveEngine.BackupRespository = DomainDirector.WatchedFoldersCollection.BackupRepository;
                DomainDirector.SyncDriveEngine.Auth = ApplicationDirector.AuthManager.UserAuth;

                // Resetting to the Unix epoch makes the engine treat the new user's vault as fully
                // changed and sync all of it.
                DomainDirector.SyncDriveEngine.Registry.LastVaultModified = new DateTime(1970, 1, 1);
            }

            DomainDirector.NetworkAccessManager.DVSessionActive = ApplicationDirector.AuthManager.SessionActive;
            DomainDirector.NetworkAccessManager.EnableComms();
        }

        /// <summary>
        /// Reauthentication swaps only the cookie and auth; the vault and repositories stay the
        /// same.
        /// </summary>
        private static void AuthManager_OnUserReauthenticated()
        {
            DomainDirector.ProviderManager.Vault.Cookie = ApplicationDirector.AuthManager.Auth.Cookie;
            VaultExtensions extensions = DomainDirector.ProviderManager.VaultExtensions as VaultExtensions;
            if (extensions != null) extensions.Cookie = ApplicationDirector.AuthManager.Auth.Cookie;
            DomainDirector.SyncDriveEngine.Auth = ApplicationDirector.AuthManager.UserAuth;
        }

        private static void OnUsageChanged(Usage usage)
        {
            // An allowed quota of 0 triggers a fresh profile fetch; the result is not used here.
            if (usage.allowed == 0)
            {
                DomainDirector.ProviderManager.Vault.GetUserProfile(ApplicationDirector.AuthManager.UserAuth.lcid);
            }
        }

		private static void OnFirstSyncComplete()
		{
			Log.LogInformation("Reconcilling local changes to Drive...");
			DomainDirector.WatchedFoldersCollection.ReconcileSyncDrive();
		}

	}
}

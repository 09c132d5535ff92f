/*
 * Retrieves the application's configuration, runs its self-update checks and downloads the
 * installer, reporting progress as feature events to one observer. Initialize first removes any
 * leftover installer, creates the configuration and application updaters and hooks their
 * callbacks. RetrieveConfiguration then loads the configuration, and PerformInitialUpdate starts
 * the first update check, pumping UI messages until UpdateCompleteOrCancelled is signalled. Later
 * checks run from timers created by StartPeriodicUpdateChecks, and each timer is disposed on its
 * first firing. A new check is scheduled when no update is found, on error, on cancel, on download
 * timeout or on network disconnect. When an update is found, an event goes to the observer.
 * DownloadApplicationUpdate then fetches the installer under a five-minute timeout and reports the
 * outcome as another event.
 */
using System;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Threading;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;

using Infrastructure.SubstrateModel.RegistryConfig;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    
    /// <summary>
    /// This class provides the application update functionality.
    /// </summary>
    public class ApplicationUpdateManager : IFeatureManager, IDisposable
    {
        #region Constants
        /// <summary>
        /// Five minutes in milliseconds (1000 * 60 * 5 = 300000). It is used as both the due time
        /// and the period of the download timeout timer, but InstallerDownloadTimeout disposes that
        /// timer on its first firing.
        /// </summary>
        private static int INSTALLER_DOWNLOAD_CHECK_PERIOD = (1000*60*5);
        #endregion

        #region Fields
        #region Private Fields
        /// <summary>
        /// Set in Initialize. Every method that publishes an event dereferences it, so those
        /// methods need Initialize to have run first.
        /// </summary>
        private IObserver<IFeatureEvent> _observer;
        private ApplicationUpdate _applicationUpdate = null;
        private SNCConfigurationUpdate _configurationUpdate = null;
        /// <summary>
        /// Stays null until InitialiseUpdateData finds UpdateDetails or OnupdateAvailable receives
        /// data. Type and UpdateVersion fall back when it is null, but StartManualUpdate,
        /// OnupdateError, OnupdateDownloaded and InstallerDownloadTimeout read it without a check.
        /// </summary>
        private ApplicationUpdateData _updateData;
        private DownloadProgressChangedEventHandler _progressHandler = null;
        /// <summary>
        /// True for the update check started by PerformInitialUpdate and false for timer-driven
        /// checks. It is copied to ApplicationUpdateData.InitialUpdate before events are published.
        /// </summary>
        private bool _initialUpdate = false;
        private int _checkPeriod;
        /// <summary>
        /// Non-null means a periodic check is pending. StartPeriodicUpdateChecks does nothing while
        /// it is set, and CheckForUpdates clears it as soon as it fires.
        /// </summary>
        private Timer _updateTimer = null;
        private bool _updateInterrupted;
        private bool _mandatoryUpdateInProgress;
        private Timer _updateInstallerDownloadTimer = null;
        /// <summary>
        /// Created unsignalled in Initialize. Because it is a manual-reset event, it stays
        /// signalled once set, so any later wait on it returns at once unless it is reset.
        /// </summary>
        private ManualResetEvent _updateCompleteOrCancelled;
        #endregion
        #endregion

        #region Properties

        public PersistenceManager Persistence
        {
            get { return InfrastructureDirector.PersistenceManager; }
        }
        public String Title { get { return "ApplicationUpdateManager"; } }

        /// <summary>
        /// Set in minutes and read back in milliseconds: assigning 5 makes the getter return
        /// 300000.
        /// </summary>
        public Int32 UpdateCheckPeriod
        {
            get { return _checkPeriod; }
            set { _checkPeriod = value*60*1000; }
        }

        /// <summary>
        /// Returns UpdateType.Undef until some update data has been recorded.
        /// </summary>
        public JalvaRia.SyncDrive.Infrastructure.SubstrateModel.UpdateType Type
        {
            get { return _updateData != null ? _updateData.Type : UpdateType.Undef; }
        }

        public string UpdateVersion
        {
            get { return _updateData != null ? _updateData.Version : null; }
        }

        public bool UpdateInterrupted
        {
            get { return _updateInterrupted; }
            set { _updateInterrupted = value; }
        }

        public bool MandatoryUpdateInProgress
        {
            get { return _mandatoryUpdateInProgress; }
            set { _mandatoryUpdateInProgress = value; }
        }

        public ManualResetEvent UpdateCompleteOrCancelled
        {
            get { return _updateCompleteOrCancelled; }
            set { _updateCompleteOrCancelled = value; }
        }
        #endregion

        #region Methods

        #region IFeatureManager Partial
        /// <summary>
        /// Initializes the ApplicationUpdateManager.
        /// </summary>
        /// <param name="observable">
        /// The observable for the ApplicationUpdateManager.
        /// </param>
        /// <param name="observer">
        /// The observer for the ApplicationUpdateManager.
        /// </param>
        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            // Any failure here, including a null observer, is logged and rethrown as
            // ExecException(1), so callers never see the original exception type.
            try
            {
                if (observer == null)
                {
                    throw new ArgumentNullException("ApplicationUpdateManager observer");
                }

                _observer = observer;

                // Deletes an installer left at the download path before the updaters are created.
                RemoveTempInstallFile();

                // A non-null OpCo from the command line is used; otherwise the value stored in the
                // registry settings is used.
                _configurationUpdate = new SNCConfigurationUpdate(ApplicationDirector.CommandLineManager.OpCo != null ? ApplicationDirector.CommandLineManager.OpCo : Persistence.Registry.SNCConfigOpCo, false);

                if (null != _configurationUpdate)
                {
                    _applicationUpdate = new ApplicationUpdate(PathManager.GetFolderRootPath(), ApplicationConstants.TEMP_INSTALL_FILE, false);
                    _applicationUpdate.OnUpdateAvailable += OnupdateAvailable;
                    _applicationUpdate.OnUpdateError += OnupdateError;

                    MandatoryUpdateInProgress = false;
                    // Clears the mandatory flag and creates an unsignalled event for
                    // PerformInitialUpdate to wait on.
                    UpdateCompleteOrCancelled = new ManualResetEvent(false);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error initialising configuration", ex );
                Log.LogFatal("Application terminated abnormally.");
                throw new ExecException(1);
            } /* catch*/
        } /* Initialize */
        #endregion

        /// <summary>
        /// Initialises the update data.
        /// </summary>
        private void InitialiseUpdateData(SNCConfig sncConfig)
        {
            // Leaves _updateData as it was when the configuration has no UpdateDetails. When
            // Mandatory is null, Type is not assigned here.
            if (sncConfig.UpdateDetails != null)
            {
                _updateData = new ApplicationUpdateData();
                _updateData.Version = sncConfig.UpdateDetails.Version;
                _updateData.Description = sncConfig.UpdateDetails.Description;
                _updateData.URL = sncConfig.UpdateDetails.UpdateLocation;
                if (sncConfig.UpdateDetails.Mandatory != null)
                {
                    // Reads Mandatory through _configurationUpdate.SNCConfig, which is the same
                    // object that the only caller passes in. A value that Convert.ToInt32 cannot
                    // parse throws, and RetrieveConfiguration turns that into ExecException(1).
                    int updateTypeAsInt = Convert.ToInt32(_configurationUpdate.SNCConfig.UpdateDetails.Mandatory);

                    // Only 0 and 1 are cast directly to UpdateType; for example, 2 or -1 becomes
                    // Undef.
                    switch (updateTypeAsInt)
                    {
                        case 0:
                        case 1:
                            _updateData.Type = (JalvaRia.SyncDrive.Infrastructure.SubstrateModel.UpdateType) updateTypeAsInt;
                            break;
                        default:
                            _updateData.Type = UpdateType.Undef;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the configuration and deserializes it (doing the update if
        /// the online server is contactable).
        /// 
        /// This method should only be called after the ConfigurationManager has
        /// been initialised.
        /// </summary>
        public void RetrieveConfiguration(Boolean StartedOffline)
        {
            try
            {
                if (null != _configurationUpdate)
                {
                    // The command line is parsed after Initialize, so its OpCo is only known here.
                    _configurationUpdate._opco = ApplicationDirector.CommandLineManager.OpCo ?? _configurationUpdate._opco;
                    // Online, DoUpdate runs; offline, only the stored serialized configuration is
                    // read. Either way the result is loaded into persistence before the update
                    // data is derived from it.
                    if (!StartedOffline)
                    {
                        _configurationUpdate.DoUpdate();
                    }
                    else
                    {
                        _configurationUpdate.RetrieveSerializedConfig();
                    }

                    Persistence.LoadConfig(_configurationUpdate.SNCConfig);
                    InitialiseUpdateData(_configurationUpdate.SNCConfig);
                }
            }
            catch (Exception ex)
            {
                // A proxy-credential decryption failure gets exit code 13; every other failure
                // becomes exit code 1.
                if (ex is PersistenceEncryptionException && ((PersistenceEncryptionException)ex).Type == PersistenceEncryptionException.ExceptionType.ProxyCredentials)
                {
                    Log.LogError("Error loading proxy settings", ex);
                    throw new ExecException(13);
                }
                else
                {
                    Log.LogError("Error loading configuration", ex );
                    throw new ExecException(1);
                }
            } /* catch*/
        } /* RetrieveConfiguration */
        
        /// <summary>
        /// Performs the initial application update (asynchronously).  This
        /// should only be called after configuration has been retrieved.
        /// </summary>
        public void PerformInitialUpdate()
        {
            try
            {
                if (null != _applicationUpdate)
                {
                    // Set before the call, so any callback raised during DoApplicationUpdate
                    // copies true onto the update data.
                    _initialUpdate = true;
                    _applicationUpdate.DoApplicationUpdate(_configurationUpdate.SNCConfig);
                    // The update's dialogs are shown on this (the UI) thread, so it keeps handling
                    // its messages while it waits.
                    while (!UpdateCompleteOrCancelled.WaitOne(50))
                    {
                        // Each 50 ms wait that times out pumps the pending Windows messages. The
                        // loop has no overall limit and ends only when the event is signalled,
                        // which within this class happens only in OnupdateAvailable's no-update
                        // branch.
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error retrieving update", ex);
                Log.LogFatal("Application terminated abnormally.");
                throw new ExecException(1);
            } /* catch*/
        } /* PerformInitialUpdate */

        public void StartPeriodicUpdateChecks()
        {
            // The guard prevents a second timer while one is pending, and a configured period of
            // zero or less disables checks. For example, 30 minutes gives 1,800,000 ms as both the
            // due time and the period.
            if (_updateTimer == null)
            {
                if (Persistence.Configuration.GetUpdateCheckPeriodMinutes() > 0)
                {
                    int period = Persistence.Configuration.GetUpdateCheckPeriodMinutes() * 60 * 1000;
                    _updateTimer = new Timer(CheckForUpdates, null, period, period);
                }
            }
        }

        public void StartManualUpdate()
        {
            // Requires _updateData to be set, either from configuration or from an earlier update
            // callback.
            _updateData.InitialUpdate = _initialUpdate;

            Log.LogDebug0("Starting manual update...");
            _observer.OnNext(new ManualUpdateEvent(this, _updateData));
        }

        /// <summary>
        /// Checks for new updates to the configuration and update to the application.
        /// </summary>
        private void CheckForUpdates(Object stateInfo)
        {
            try
            {
                // Disposing the timer first makes each scheduled check run once. The next check is
                // started either from the catch below or from the callback and cancel paths that
                // call StartPeriodicUpdateChecks.
                _updateTimer.Dispose();
                _updateTimer = null;
                if (null != _configurationUpdate)
                {
	        	    _configurationUpdate.DoUpdate();
				    Persistence.LoadConfig(_configurationUpdate.SNCConfig);
                    
                    if (null != _applicationUpdate)
                    {
                        // Marks this as a timer-driven check before any callback reads the flag.
                        _initialUpdate = false;
                        _applicationUpdate.DoApplicationUpdate(_configurationUpdate.SNCConfig);
                    }
                }
            } /* try */
            catch (Exception ex)
            {
                Log.LogDebug0("Error retrieving application update: " + ex.Message);
                // The timer was disposed above; the next check is scheduled again.
                StartPeriodicUpdateChecks();
            } /* catch*/
            Log.LogInformation("exit here");
        } /* CheckForUpdates */

        /// <summary>
        /// Dispose of disposable objects.
        /// </summary>
        public void Dispose()
        {
            // Each member is checked for null because Initialize, a timer or a download may never
            // have created it.
            if (_applicationUpdate != null)
            {
                _applicationUpdate.Dispose();
            }

            if (_configurationUpdate != null)
            {
                _configurationUpdate.Dispose();
            }

            if (_updateTimer != null)
            {
                _updateTimer.Dispose();
            }

            if (_updateInstallerDownloadTimer != null)
            {
                _updateInstallerDownloadTimer.Dispose();
            }
        }


        public static void RemoveTempInstallFile()
        {
            // The root path and the file name are joined by plain concatenation, so the root must
            // end with a separator; for example, a root of C:\Data\ gives C:\Data\SDAPPUP.exe.
            String updateFile = PathManager.GetFolderRootPath() + ApplicationConstants.TEMP_INSTALL_FILE;

            if (File.Exists(updateFile))
            {
                File.Delete(updateFile);
            }
        }

        /// <summary>
        /// Writes nothing for this manager.
        /// </summary>
        public void StatusQuery(TextWriter writer) { }

        /// <summary>
        /// Callback from ApplicationUpdate. Non-null data becomes the current update, sets
        /// MandatoryUpdateInProgress when its Type is Mandatory, and is published to the observer.
        /// Null data means no update was found.
        /// </summary>
        private void OnupdateAvailable(ApplicationUpdateData updateData)
        {
            if (updateData != null)
            {
                updateData.InitialUpdate = _initialUpdate;

                _updateData = updateData;

                if (updateData.Type == UpdateType.Mandatory)
                {
                    MandatoryUpdateInProgress = true;
                }

                Log.LogDebug0("Update available...");
                _observer.OnNext(new NewUpdateAvailableEvent(this, updateData));
            }
            else
            {
                // Signals through the director's instance rather than this object. The two are the
                // same only when this object is the director's ApplicationUpdateManager.
                ApplicationDirector.AppUpdateManager.UpdateCompleteOrCancelled.Set();
                StartPeriodicUpdateChecks();
            }
        }

        private void OnupdateError(Exception ex)
        {
            // Takes the location and version from _updateData, so an update must have been
            // recorded before this callback runs.
            _observer.OnNext(new DownloadErrorEvent(this, _updateData.LocationOnDisk, _updateData.Version, ex));
        }

        /// <summary>
        /// Initiate a manual update.
        /// </summary>
        public void DownloadApplicationUpdate(DownloadProgressChangedEventHandler progressHandler)
        {
            // The handler is stored so that the same delegate pair can later be passed to
            // deregisterDownloadCompleteEvent. The timeout timer starts before the download is
            // requested.
            _progressHandler = progressHandler;

            StartTimeoutCheck();

            String tempUpdateFileLocation = PathManager.GetFolderRootPath() + ApplicationConstants.TEMP_INSTALL_FILE;

           _applicationUpdate.downloadUpdate(tempUpdateFileLocation, _progressHandler, OnupdateDownloaded);
        }

        public void OnupdateDownloaded(object sender, AsyncCompletedEventArgs e)
        {
            // Stops the timeout timer first, so it is no longer running once the download has
            // finished.
            KillTimeoutCheck();

            String tempUpdateFileLocation = PathManager.GetFolderRootPath() + ApplicationConstants.TEMP_INSTALL_FILE;
            
            // A cancelled download is only logged; no event is sent to the observer in that case.
            if (!e.Cancelled && e.Error == null)
            {
                Log.LogDebug0("Download of update complete...");
                _observer.OnNext(new UpdateDownloadedEvent(this, tempUpdateFileLocation, _updateData.Version));
            }
            else
            {
                if (e.Cancelled)
                {
                    Log.LogDebug0("Download cancelled...");
                }
                else if (e.Error != null)
                {
                    Log.LogError("Error during application update download.", e.Error);
                    _observer.OnNext(new DownloadErrorEvent(this, tempUpdateFileLocation, _updateData.Version, e.Error));    
                }
            }

            // Unhooks the same handler pair that was passed to downloadUpdate, whatever the
            // outcome.
            _applicationUpdate.deregisterDownloadCompleteEvent(_progressHandler, OnupdateDownloaded);
        }

        private void StartTimeoutCheck()
        {
            // Both the due time and the period are five minutes, in milliseconds.
            _updateInstallerDownloadTimer = new Timer(InstallerDownloadTimeout, null, INSTALLER_DOWNLOAD_CHECK_PERIOD, INSTALLER_DOWNLOAD_CHECK_PERIOD);
        }

        private void KillTimeoutCheck()
        {
            if (_updateInstallerDownloadTimer != null)
            {
                _updateInstallerDownloadTimer.Dispose();
                _updateInstallerDownloadTimer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It publishes the timeout first, then stops the timer,
        /// unhooks the download handlers before cancelling, and finally schedules the next periodic
        /// check.
        /// </summary>
        private void InstallerDownloadTimeout(object stateInfo)
        {
            Log.LogDebug0("Downloading of application update timed out.");
            
            _observer.OnNext(new UpdateDownTimeoutEvent(this, _updateData));

            KillTimeoutCheck();

            _applicationUpdate.deregisterDownloadCompleteEvent(_progressHandler, OnupdateDownloaded);
            _applicationUpdate.CancelApplicationUpdateDownload();

            StartPeriodicUpdateChecks();
        }

        /// <summary>
        /// Does nothing when no updater exists. Otherwise it cancels the download and schedules the
        /// next periodic check.
        /// </summary>
        public void CancelAppUpdate()
        {
            if (_applicationUpdate != null)
            {
                _applicationUpdate.CancelApplicationUpdateDownload();
                StartPeriodicUpdateChecks();
            }
        }

        /// <summary>
        /// Same flow as CancelAppUpdate, but calls AbortApplicationUpdateDownload instead of
        /// CancelApplicationUpdateDownload.
        /// </summary>
        public void HandleNetworkDisconnect()
        {
            if (_applicationUpdate != null)
            {
                _applicationUpdate.AbortApplicationUpdateDownload();
                StartPeriodicUpdateChecks();
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Its Summary text is identical to NewUpdateAvailableEvent's, so only the event type marks
        /// a timeout. The constructor reads updateData directly, so updateData must not be null.
        /// </summary>
        public class UpdateDownTimeoutEvent : FeatureEventBase
        {
            public ApplicationUpdateData UpdateData { get; private set; }

            public UpdateDownTimeoutEvent(IFeatureManager manager, ApplicationUpdateData updateData)
                : base(manager)
            {
                UpdateData = updateData;
                Summary = "An update of the application is available.";
                Detail = "Version: " + UpdateData.Version + " Installer: " + UpdateData.LocationOnDisk + " type: " + UpdateData.Type;
            } /* UpdateDownTimeoutEvent */
        } /* UpdateDownTimeoutEvent */

        public class ManualUpdateEvent : FeatureEventBase
        {
            public ApplicationUpdateData UpdateData { get; private set; }

            public ManualUpdateEvent(IFeatureManager manager, ApplicationUpdateData updateData)
                : base(manager)
            {
                UpdateData = updateData;
                Summary = "A manual update of the application has been requested.";
                Detail = "Version: " + UpdateData.Version + " Installer: " + UpdateData.LocationOnDisk + " type: " + UpdateData.Type;
            } /* ManualUpdateEvent */
        } /* ManualUpdateEvent */

        public class NewUpdateAvailableEvent : FeatureEventBase
        {
            public ApplicationUpdateData UpdateData{ get; private set; }

            public NewUpdateAvailableEvent(IFeatureManager manager, ApplicationUpdateData updateData) : base(manager)
            {
                UpdateData = updateData;
                Summary = "An update of the application is available.";
                Detail = "Version: " + UpdateData.Version + " Installer: " + UpdateData.LocationOnDisk + " type: " + UpdateData.Type;
            } /* NewUpdateAvailableEvent */
        } /* NewUpdateAvailableEvent */

        /// <summary>
        /// Detail adds the inner exception's message when there is one, giving for example "Error:
        /// X. Further details: Y". A null ex throws in the constructor.
        /// </summary>
        public class DownloadErrorEvent : FeatureEventBase
        {
            public String Installer { get; private set; }
            public String Version { get; private set; }
            public Exception DownloadException { get; private set; }

	   	    public DownloadErrorEvent(IFeatureManager manager, String pathToInstaller, String version, Exception ex) : base(manager)
            {
                Installer = pathToInstaller;
                Version = version;
                DownloadException = ex;
                Summary = "An error occurred when downloading the update for the application.";
                Detail = "Error: " + DownloadException.Message;
                if (DownloadException.InnerException != null)
                {
                    Detail += ". Further details: " + DownloadException.InnerException.Message;
                }
            } /* DownloadErrorEvent */
        } /* DownloadErrorEvent */

        public class UpdateDownloadedEvent : FeatureEventBase
        {
            public String Installer { get; private set; }
            public String Version { get; private set; }

            public UpdateDownloadedEvent(IFeatureManager manager, String pathToInstaller, String version) : base(manager)
            {
                Installer = pathToInstaller;
                Version = version;
                Summary = "The update for the application has been downloaded.";
                // Detail holds only the installer path; the version is carried in the Version
                // property alone.
                Detail = "Downloaded to : " + Installer;
            } /* UpdateDownloadedEvent */
        } /* UpdateDownloadedEvent */
        #endregion
    } /* ApplicationUpdateManager */

} /* JalvaRia.SyncDrive.Application.TaskModel */

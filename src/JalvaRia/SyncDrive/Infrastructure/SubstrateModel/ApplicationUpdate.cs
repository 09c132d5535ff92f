using System;
using System.Threading;
using System.ServiceModel;
using System.Net;
using System.ComponentModel;

using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;

using JalvaRia.Common;

using global::Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate;



namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    /// <summary>
    /// The Application Updater class is a means of checking for updates to the application. This class provides
    /// the means of checking for such an update while allowing the thread that performs the check to not block.
    /// This is acheived by wrapping the code in this class to perform such a check within the context of a new
    /// thread. This class also provides the methods to initiate a download of the updated application when this
    /// has been advertised accross the network.
    /// </summary>
	public class ApplicationUpdate : IDisposable
	{
        /// <summary>
        /// The Delegate handler for the application update availability notification.
        /// </summary>
        /// <param name="updateData">The application update data</param>
        public delegate void UpdateAvailableNotificationHandler(ApplicationUpdateData updateData);

        /// <summary>
        /// The event signature for the application update availability notification.
        /// </summary>
        public event UpdateAvailableNotificationHandler OnUpdateAvailable;

        /// <summary>
        /// The Delegate handler for the download application update error notifification.
        /// </summary>
        /// <param name="e">The update error exception stack</param>
        public delegate void UpdateNotificationErrorHandler(Exception e);

        /// <summary>
        /// The event signature for the download application update error notifification.
        /// </summary>
        public event UpdateNotificationErrorHandler OnUpdateError;

        /// <summary>
        /// This is the thread to check for update availability.
        /// </summary>
        private Thread _updateCheckThread;

        /// <summary>
        /// The periodic period to check for updates.
        /// </summary> 
        public static int DUE_TIME = 500;

        /// <summary>
        /// Held in milliseconds. UpdateCheckPeriod is set in minutes.
        /// </summary>
        private int _checkPeriod;

        internal ApplicationUpdateData _updateData;

        private WebClient _appUpdateWebClient;

        private RegistryProvider _rh = null;

        /// <summary>
        /// Each worker receives the instance held when DoApplicationUpdate runs. Assigning a new
        /// one later does not affect a worker already started.
        /// </summary>
        public ApplicationUpdateData Data
        {
            get
            {
                return _updateData;
            }
            set
            {
                _updateData = value;
            }
        }

        private bool _disableComms;

        /// <summary>
        /// Get or set whether Application updater is allowed to use comms.
        /// </summary>
        public bool CommsEnabled
        {
            // Stored as its inverse, so the default false of _disableComms means enabled.
            get { return !_disableComms; }
            set { _disableComms = !value; }
        }

        private string _tempInstallFile = null;

        private string _folderRootPath = null;

        public int UpdateCheckPeriod
        {
            get
            {
                return _checkPeriod;
            }
            set
            {
                // Minutes to milliseconds: 5 becomes 300000. Values above 35791 overflow int.
                _checkPeriod = (value * 60 * 1000);
            }
        }

        /// <summary>
        /// This constructor prepares the updater with the location used to store a downloaded application update.
        /// </summary>
        /// <param name="folderRootPath">The folder where the update installer is stored</param>
        /// <param name="tempInstallFile">The file name of the update installer</param>
        /// <param name="initDisableComms">Whether comms are initially disabled</param>
        public ApplicationUpdate(string folderRootPath, string tempInstallFile, bool initDisableComms)
        {
            CommsEnabled = !initDisableComms;

            _folderRootPath = folderRootPath;

            _rh = new RegistryProvider();

            _appUpdateWebClient = new WebClient();

            _tempInstallFile = tempInstallFile;

            _updateData = new ApplicationUpdateData();
        }

        /// <summary>
        /// Always returns true; the outcome arrives through OnUpdateAvailable. With update details,
        /// the event fires on the worker thread. Without them, it fires with null on the caller's
        /// thread, so handlers must cope with either thread.
        /// </summary>
        public bool DoApplicationUpdate(SNCConfig config)
        {
            if (config.UpdateDetails != null)
            {
                // Non-numeric text throws out of this method before any thread starts. Any integer
                // is accepted, even one with no matching UpdateType member.
                _updateData.Type = (UpdateType)int.Parse(config.UpdateDetails.Mandatory);
                _updateData.URL = config.UpdateDetails.UpdateLocation;
                _updateData.Version = config.UpdateDetails.Version;
                
                // The event's current delegate is captured here. Handlers added to
                // OnUpdateAvailable after this call are not notified for this check, and with no
                // subscribers the worker receives null.
                SNCConfigWorker p = new SNCConfigWorker(_updateData, _folderRootPath, _tempInstallFile, OnUpdateAvailable);

                ThreadStart worker = new ThreadStart(p.getUpdatedApplication);

                // Each call starts a new thread and overwrites this field, so Dispose only aborts
                // the latest. IsBackground keeps the check from holding the process open.
                _updateCheckThread = new Thread(worker);
                _updateCheckThread.Priority = System.Threading.ThreadPriority.Lowest;
                _updateCheckThread.Name = "ApplicationUpdateRetrieval thread ";
                _updateCheckThread.IsBackground = true;
                _updateCheckThread.Start();
            }
            else
            {
                if (null != OnUpdateAvailable)
                {
                    OnUpdateAvailable(null);
                }
            }
        return true;
        }

        /// <summary>
        /// Each downloadUpdate call subscribes its handlers again, so pass the same handlers given
        /// there.
        /// </summary>
        public void deregisterDownloadCompleteEvent(DownloadProgressChangedEventHandler progressHandler, AsyncCompletedEventHandler completionHandler)
        {
            if (null != _appUpdateWebClient)
            {
                _appUpdateWebClient.DownloadFileCompleted -= completionHandler;
                _appUpdateWebClient.DownloadProgressChanged -= progressHandler;
            }
        }

        /// <summary>
        /// This method implements the download of the updated application from the given location.
        /// </summary>
        /// <param name="locationOnDisk">The location where to store the updated application download</param>
        /// <param name="progressHandler">The handler notified of download progress</param>
        /// <param name="completionHandler">The notification handler to advertise the application to SNC</param>
        /// <returns>true if the application update download has been initiated</returns>
        public bool downloadUpdate(string locationOnDisk, DownloadProgressChangedEventHandler progressHandler, AsyncCompletedEventHandler completionHandler)
        {
            Boolean success = false;
            try
            {
                // A null or malformed URL throws here. The outer catch then logs and raises
                // OnUpdateError only when it has subscribers.
                Uri destinationURI = new Uri(_updateData.URL);
                try
                {
                    // AbortApplicationUpdateDownload clears the client, and a fresh one is created
                    // here.
                    if (null == _appUpdateWebClient)
                    {
                        _appUpdateWebClient = new WebClient();
                    }
                    _appUpdateWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(completionHandler);
                    _appUpdateWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(progressHandler);                   
                    // The download runs asynchronously, so true means started, not finished.
                    // Transfer errors arrive in the completion handler's
                    // AsyncCompletedEventArgs.Error, not OnUpdateError. A second download on a
                    // busy client throws NotSupportedException.
                    _appUpdateWebClient.DownloadFileAsync(destinationURI, locationOnDisk);

                    Log.LogInformation("Update download initiated...");

                    success = true;
                }
                catch (WebException web)
                {
                    Log.LogError("Error downloading update: ", web);
                    if (null != OnUpdateError)
                    {
                        OnUpdateError(web);
                    }
                    success = false;
                }
            }
            catch (Exception e)
            {
                if (null != OnUpdateError)
                {
                    Log.LogError("Error downloading update", e);
                    OnUpdateError(e);
                }
                success = false;
            }

            return success;
        }

        public void CancelApplicationUpdateDownload()
        {
            if (null != _appUpdateWebClient)
            {
                // The completion handler still fires, with Cancelled set.
                _appUpdateWebClient.CancelAsync();
            }
        }

        public void AbortApplicationUpdateDownload()
        {
            if (null != _appUpdateWebClient)
            {
                // After this, the next downloadUpdate creates a new client.
                _appUpdateWebClient.Dispose();
                _appUpdateWebClient = null;
            }
        }

        public void Dispose()
        {
            try
            {
                if (null != _updateCheckThread)
                {
                    // Thread.Abort throws PlatformNotSupportedException on .NET Core and later,
                    // which this catch logs.
                    _updateCheckThread.Abort();
                }
            }
            catch (Exception e)
            {
                Log.LogError("Exception terminating updater: ", e);
            }

            if (null != _appUpdateWebClient)
            {
                _appUpdateWebClient.Dispose();
            }
        }
    }
}

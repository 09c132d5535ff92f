/*
 * Decides on a background thread whether an advertised application version is newer than the
 * running one, and reports the outcome through the handler. The running version comes from the
 * entry assembly unless _applicationVersion is set, and the advertised version comes from the
 * shared ApplicationUpdateData. When the advertised version is newer, the data gets its download
 * path and is passed to the handler. Otherwise, or when the check throws, the handler receives
 * null. The remaining helpers parse URL strings and split delimited text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using stream = System.IO.Stream;
using System.Reflection;
using JalvaRia.Common;


namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate
{
    public class SNCConfigWorker
    {	
        /// <summary>
        /// This object is shared with the ApplicationUpdate that created it, and this worker writes
        /// LocationOnDisk on it.
        /// </summary>
        public ApplicationUpdateData _data;

        private string _tempInstallFile;

        private ApplicationUpdate.UpdateAvailableNotificationHandler _handler;

        internal string _applicationVersion = null;

        private string _folderRootPath = null;

        private RegistryConfig.RegistryProvider _rh = null;

        public SNCConfigWorker(ApplicationUpdateData data, string folderRootPath, string tempInstallFile, ApplicationUpdate.UpdateAvailableNotificationHandler handler)
        {
            _tempInstallFile = tempInstallFile;

            _data = data;
            _handler = handler;
            
            _folderRootPath = folderRootPath;

            _rh = new JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig.RegistryProvider();
        }

        public void getUpdatedApplication()
        {
            try
            {
                string currentAppRunning = (_applicationVersion == null) ? Assembly.GetEntryAssembly().GetName().Version.ToString() : _applicationVersion;

                string updateAppAvailable = _data.Version;

                //check if required
                bool newversion = false;
                // Mandatory and optional updates both use the same Utilities.isNewVersion test, so
                // the update type does not change the result here.
                if (UpdateType.Mandatory == _data.Type)
                {
                    newversion = Utilities.isNewVersion(currentAppRunning, updateAppAvailable);
                }
                else
                {
                    if (Utilities.isNewVersion(currentAppRunning, updateAppAvailable))
                    {
                        newversion = true;
                    }
                }

                if (newversion)
                {
                    Log.LogInformation("We have a new version available...");
                    // The paths are joined by plain concatenation, so folderRootPath must already
                    // end with a separator; for example "C:\Temp\" + "setup.exe" gives
                    // "C:\Temp\setup.exe".
                    _data.LocationOnDisk = _folderRootPath + _tempInstallFile;
                    if (null != _handler)
                    {
                        _handler(_data);
                    }
                }
                else
                {
                    if (null != _handler)
                    {
                        _handler(null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the check are logged and turned into a null notification, so
                // they do not end the thread with an unhandled error.
                Log.LogDebug0("SNCConfigWorker.getUpdatedApplication exception -" + ex.ToString());
                if (null != _handler)
                {
                    _handler(null);
                }
            }
        }

        /// <summary>
        /// Returns the text after the last '/'; with no '/', LastIndexOf gives -1 and the whole
        /// string is returned.
        /// </summary>
        internal string extractFilename(string URL)
        {
            int n = URL.LastIndexOf('/');

            return URL.Substring(n + 1);
        }

        /// <summary>
        /// Returns the text between the first and the last underscore. For "app_1.2.3_x.msi" the
        /// indexes are 3 and 9, so Substring(4, 5) gives "1.2.3". With fewer than two underscores
        /// the length becomes -1 and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        internal string extractVersionNumber(String URL)
        {
            int n = URL.IndexOf('_');
            int m = URL.LastIndexOf('_');
            return URL.Substring(n + 1, m - 1 - n);
        }

        /// <summary>
        /// Each piece goes through Convert.ChangeType, so "1,2,3" with ',' and int gives [1, 2, 3];
        /// a piece that cannot be converted throws FormatException.
        /// </summary>
        internal List<T> splitToList<T>(string s, char separator)
        {
            string[] a = s.Split(separator);
            return a.Select(v => (T)Convert.ChangeType(v, typeof(T))).ToList();
        }
    }
}

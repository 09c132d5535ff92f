using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Maps the appdata folder to a drive letter via DefineDosDevice, labels it in Explorer and
    /// tracks the drive's status.
    /// </summary>
    public class MappedDriveManager : IFeatureManager
    {
        public void Dispose()
        {
            UnMapDrive();
        }

        public char DriveLetter
        {
            get;
            set;
        }

        public string DriveFolderUnderAppData
        {
            get;
            set;
        }

        public delegate void RootStatusHandler(long status);
        public event RootStatusHandler OnRootStatus;

        private ILogging Logging;

        public float StoragePercentage
        {
            get
            {
                float percentage = 0;
                if (DomainDirector.MinifilterCommsManager.Usage != null)
                {
                    // Usage.allowed of zero yields Infinity or NaN, not an exception, because
                    // float division is used.
                    percentage = ((float)DomainDirector.MinifilterCommsManager.Usage.total / DomainDirector.MinifilterCommsManager.Usage.allowed) * 100;
                }
                return percentage;
            }
        }

        public string StorageCapacity
        {
            get
            {
                string capacity = "";
                if (DomainDirector.MinifilterCommsManager.Usage != null)
                {
                    capacity = DataModelUtilities.FormatSize(DomainDirector.MinifilterCommsManager.Usage.allowed);
                }
                return capacity;
            }
        }

        public MappedDriveManager(ILogging logging)
        {
            Logging = logging;
            DriveLetter = DomainConstants.UnassignedDrive;
        }

        #region IFeatureManager Members

        public string Title
        {
            get { return ("MappedDriveManager"); }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void StatusQuery(TextWriter writer)
        {
        }

        #endregion

        #region Drive Mapping and Unmapping Operations
        /// <summary>
        /// Earlier, virtual drives were created using the SUBST command method in Windows system.
        /// This method has a major bug which is triggered by BitDefender if Cloud
        /// Sync and Detection are enabled at same time
        /// This is a bug in Vista only
        /// <seealso cref="http://msdn.microsoft.com/en-us/library/aa363912.aspx"/> - defines 
        /// 
        /// After that it was planned to write a VirtualDevice Driver which has security demands from user.
        /// QueryDosDevice + Relocate of Path has fixed the BitDefender Issue. 
        /// It was decided to continue with this approach
        /// 
        /// Steps
        /// 1. Scan drives downwards from the requested letter and find an available OS slot
        /// 2. Create V-Drive directory in Roaming AppData folder
        /// 3. Relocate the OS Drive at the available OS slot to the new V-Drive directory
        /// 
        /// QueryDosDevice returns the root device that has been configured with DefineDosDevice. 
        /// For example, if you create a drive using a DefineDosDevice call that maps C: to \\?\C:\WINDOWS, 
        /// the point to which the new C: drive (created by DefineDosDevice) is mapped is \\?\C:\WINDOWS. 
        /// So, a call to QueryDosDevice to find out which root device is associated to C: returns \\?\C:\WINDOWS.
        /// This works in current case because we intend to map only once.
        /// However, in future if we intend to map multiple times, we may have to create multiple directories like V-Drive and change path accordingly. 
        /// </summary>
        public const uint DDD_RAW_TARGET_PATH = 0x00000001;
        public const uint DDD_REMOVE_DEFINITION = 0x00000002;
        public const uint DDD_EXACT_MATCH_ON_REMOVE = 0x00000004;
        public const uint DDD_NO_BROADCAST_SYSTEM = 0x00000008;

        internal bool CheckCurrentUserNetworkDrive(char targetDrive)
        {
            Log.LogDebug0("Entering CheckCurrentUserNetworkDrive");
            try
            {
                RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser;
                regKey = regKey.OpenSubKey("Network");
                string[] networkDriveSubkeyNames = regKey.GetSubKeyNames();
                regKey.Close();

                foreach (string subKeyName in networkDriveSubkeyNames)
                {
                    // A letter listed under HKCU\Network counts as taken; a failure to read the
                    // key counts as free.
                    if (string.Compare(subKeyName, targetDrive.ToString(), true) == 0)
                    {
                        Log.LogInformation("Drive '" + targetDrive + @":\' mapped to network drive. Ignore");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.LogDebug2("CheckCurrentUserNetworkDrive exception - " + e.Message);
                return false;
            }
        }

        internal bool CheckCurrentUserExplorerDrive(char targetDrive, string label)
        {

            Log.LogDebug0("Entering CheckCurrentUserExplorerDrive");
            try
            {
                RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser;
                regKey = regKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons");

                if (regKey == null)
                {
                    Log.LogDebug2(@"Registry key not found - HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons");
                    return false;
                }

                string[] explorerDriveSubkeyNames = regKey.GetSubKeyNames();
                regKey.Close();

                foreach (string subkeyName in explorerDriveSubkeyNames)
                {
                    if (string.Compare(subkeyName, targetDrive.ToString(), true) == 0)
                    {
                        // Matches drive Name. Now check the registry value - "DefaultLabel" to compare and find out whether created by us or explorer
                        RegistryKey driveLabelKey = Microsoft.Win32.Registry.CurrentUser;
                        // DefaultLabel is a subkey whose default value holds the label; a matching
                        // label means this client wrote it, so the letter is treated as ours and
                        // reusable.
                        driveLabelKey = driveLabelKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + targetDrive + @"\DefaultLabel");

                        if (driveLabelKey == null)
                        {
                            Log.LogDebug2("driveLabelKey is empty");
                            continue;
                        }
                        string regLabel = (string)driveLabelKey.GetValue(@"", "");
                        driveLabelKey.Close();

                        if (string.Compare(regLabel, label, true) == 0)
                        {
                            Log.LogInformation("Drive '" + targetDrive + @":\' mapped in Explorer by us");
                            return false;
                        }
                        else
                        {
                            Log.LogInformation("Drive '" + targetDrive + @":\' already mapped in Explorer");
                            return true;
                        }
                    }

                }
                return false;
            }
            catch (Exception e)
            {
                Log.LogDebug2(@"CheckCurrentUserExplorerDrive exception = " + e.Message);
                return false;
            }
        }
        public bool MapDrive(string initialDriveLetter, string driveFolderUnderAppData, string iconDll, int iconIndex, string label)
        {
            // Letters are scanned downward from the first character of initialDriveLetter,
            // stopping before G, so from a letter above G the letters G and lower are never used.
            // A starting letter below G is scanned down to 'A'.
            char targetDriveLetter = initialDriveLetter[0];
            if (string.IsNullOrEmpty(driveFolderUnderAppData))
            {
                Log.LogInformation("Appdata path is empty");
                return (false);
            }

            if (string.IsNullOrEmpty(label))
            {
                Log.LogInformation("Drive label is empty");
                return (false);
            }

            Log.LogInformation("Requested map to drive " + targetDriveLetter);
            for (char userDriveLetter = targetDriveLetter; userDriveLetter != 'G' && userDriveLetter >= 'A'; userDriveLetter--)
            {

                bool createIt = false;
                try
                {
                    Log.LogDebug1("Before QueryDosDevice");
                    StringBuilder sb = new StringBuilder();
                    sb.Capacity = DomainConstants.MaxPathLength;
                    if (Imports.QueryDosDevice(userDriveLetter + @":", sb, DomainConstants.MaxPathLength) > 0)
                    {
                        // A letter already mapped to our folder is reused. The first character of
                        // the folder is skipped so the match ignores the drive letter's case and
                        // the \??\ prefix QueryDosDevice adds.
                        createIt = sb.ToString().ToLower().IndexOf(driveFolderUnderAppData.Substring(1).ToLower()) >= 0;
                    }
                    Log.LogDebug1("After QueryDosDevice");
                }
                catch (Exception e)
                {
                    Log.LogDebug2("Exception after QueryDosDevice - " + e.Message);
                }

                try
                {
                    // An existing root means the letter is in use. Only a missing root (reported as
                    // FileNotFoundException under Mono) leads to a mapping attempt; other IO errors
                    // skip the letter.
                    FileAttributes fa = System.IO.File.GetAttributes(userDriveLetter + ":" + Path.DirectorySeparatorChar);
                    if ((fa & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        Log.LogInformation("Drive '" + userDriveLetter + @":\' exists - ignore");
                    }
                }
                catch (IOException e) when (e is DirectoryNotFoundException || e is FileNotFoundException) // Move On
                {
                    // Directory Not Exists
                    // Check if subst drive exists and is changed
                    if (!CheckCurrentUserNetworkDrive(userDriveLetter) && !CheckCurrentUserExplorerDrive(userDriveLetter, label))
                    {
                        Log.LogInformation("Mapping Drive '" + userDriveLetter + @":\'");
                        DirectoryInfo dir = Directory.CreateDirectory(driveFolderUnderAppData);
                        if (dir == null)
                        {
                            Log.LogError("Attempting to map to drive " + userDriveLetter + " to " + driveFolderUnderAppData + " failed");
                            return (false);
                        }
                        // Flags of 0 give a normal, non-raw mapping that Windows broadcasts.
                        createIt = Imports.DefineDosDevice(0, userDriveLetter + ":", driveFolderUnderAppData);
                    }
                }
                catch (IOException e) // Move On
                {
                    Log.LogDebug2(@"IOException acquiring attributes of '" + userDriveLetter + @":\': " + e.Message + " - ignore");
                }
                Log.LogDebug1("After probing");
                if (createIt)
                {
                    // Note: Set this value under HKCU / SOFTWARE/ Microsoft/ Windows/ Current Version/ Explorer/ DriveIcons/ <userDriveLetter>/ DefaultLabel
                    try
                    {
                        RegistryKey regKey;
                        // The subkey is created and the value written twice with identical data.
                        regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + userDriveLetter + @"\DefaultLabel");
                        regKey.SetValue(@"", label);
                        regKey.Close();
                        regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + userDriveLetter + @"\DefaultLabel");
                        regKey.SetValue(@"", label);
                        regKey.Close();
                    }
                    catch (Exception exception)
                    {
                        Log.LogDebug0(@"Exception when setting SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + userDriveLetter + @"\DefaultLabel");
                        Log.LogDebug1(exception.Message);
                    }

                    // Note: Set this value under HKCU / SOFTWARE/ Microsoft/ Windows/ Current Version/ Explorer/ DriveIcons/ <userDriveLetter>/ DefaultIcon
                    try
                    {
                        RegistryKey regKey;
                        regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + userDriveLetter + @"\DefaultIcon");
                        regKey.SetValue(@"", iconDll + "," + iconIndex.ToString());
                        regKey.Close();
                        regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + userDriveLetter + @"\DefaultIcon");
                        regKey.SetValue(@"", iconDll + "," + iconIndex.ToString());
                        regKey.Close();
                    }
                    catch (Exception exception)
                    {
                        Log.LogDebug0(@"Exception when setting SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + userDriveLetter + @"\DefaultIcon");
                        Log.LogDebug1(exception.Message);
                    }

                    Log.LogDebug1("After registry operations");

                    // State is recorded only after a successful mapping, so DriveLetter stays
                    // UnassignedDrive when every letter fails.
                    DriveFolderUnderAppData = driveFolderUnderAppData;
                    DriveLetter = userDriveLetter;
                    DomainDirector.ProviderManager.RegistryHandler.AssignedVDrive = DriveLetter.ToString();

                    // If DriveStatus is unknown, at this point, the states have been determined and know about the watchfolder, set the status
                    this._db_OnRootStatus(RootStatus);
                    BroadcastDriveAdded(DriveLetter);
                    return(true);
                }
            }
            return (false);
        }

        const uint SHCNE_DRIVEADD = 0x00000100;
        const uint SHCNF_PATH = 0x0005;
        internal void BroadcastDriveAdded(char letter)
        {
            // The unmanaged copy is freed right after the synchronous notify call.
            IntPtr ip = Marshal.StringToHGlobalUni(letter + ":\\");
            Imports.SHChangeNotify((Imports.HChangeNotifyEventID)SHCNE_DRIVEADD, (Imports.HChangeNotifyFlags)SHCNF_PATH, ip, IntPtr.Zero);
            Marshal.FreeHGlobal(ip);
        }

        public void _db_OnRootStatus(long status)
        {
            if (OnRootStatus != null)
            {
                // While offline or paused, listeners always see UpToDate regardless of the status
                // given.
                status = DomainDirector.NetworkAccessManager.IsCommsEnabled && DomainDirector.NetworkAccessManager.IsNotPaused ? status : (long)DriveStatus.UpToDate;
                OnRootStatus(status);
            }
        }

        public long RootStatus
        {
            get {
                if (DomainDirector.ProviderManager.DB != null)
                {
                    return  (DomainDirector.ProviderManager.DB.GetRootStatus(DomainDirector.MappedDriveManager.DriveLetter + ":" + Path.DirectorySeparatorChar));
                }
                return ((long)DriveStatus.Unknown);
            }
        }

        public void UpdateAllFoldersForCurrentDriveLetter()
        {
            try
            {
                FolderEntity rootfolder = DomainDirector.ProviderManager.DB.GetFolderByRemotePath(@"/", (long)Origin.Sync);
                if (rootfolder != null)
                {
                    if (!rootfolder.LocalPath.StartsWith(DataModelUtilities.NormalizeLocalPath(DriveLetter + ":" + Path.DirectorySeparatorChar)))
                    {
                        UpdateFolderForCurrentDriveLetter(rootfolder);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.LogDebug0("Error in UpdateAllFoldersForCurrentDriveLetter: " + exc.Message);
            }
        }

        private void UpdateFolderForCurrentDriveLetter(FolderEntity folder)
        {
            if (folder == null)
            {
                return;
            }

            string localpath = folder.LocalPath;
            if (localpath == null || localpath.Length < 2)
            {
                return;
            }

            // Swaps only the drive letter, e.g. "E:\docs" becomes "F:\docs" for drive F.
            int letterIndex = localpath.IndexOf(':') - 1;
            folder.LocalPath = localpath.Substring(0, letterIndex) + DriveLetter + localpath.Substring(letterIndex + 1);

            // If another row already exists at the new path, this duplicate row is deleted instead
            // of updated; a row already under the new letter finds itself and stays. Children are
            // still walked recursively under the new path.
            FolderEntity existing = DomainDirector.ProviderManager.DB.GetFolderByLocalPath(folder.LocalPath, (long)Origin.Sync);
            if (existing == null || existing.RowId == folder.RowId)
            {
                DomainDirector.ProviderManager.DB.Update(folder, new string[1] { "localpath" });
            }
            else
            {
                DomainDirector.ProviderManager.DB.RemoveFolder(folder.RowId);
            }

            Dictionary<string, FolderEntity> folders = DomainDirector.ProviderManager.DB.GetFoldersLocal(folder.LocalPath, (long)Origin.Sync);
            if (folders != null)
            {

                foreach (FolderEntity item in folders.Values)
                {
                    UpdateFolderForCurrentDriveLetter(item);
                }
            }
        }

        public void BroadcastDriveCapacity()
        {
            //broadcast the total capacity update since we have it in hand. To do so we need perhaps drive letter
            string driveToUpdate =  DriveLetter + ":";
            const uint SHCNE_FREESPACE = 0x00040000;
            const uint SHCNF_PATH = 0x0005;
            IntPtr ip = Marshal.StringToHGlobalUni(driveToUpdate);
            Imports.SHChangeNotify((Imports.HChangeNotifyEventID)SHCNE_FREESPACE, (Imports.HChangeNotifyFlags)SHCNF_PATH, ip, IntPtr.Zero);
            Marshal.FreeHGlobal(ip);
        }

        public bool UnMapDrive()
        {
            Log.LogInformation("Unmapping drive...");

            // Stops watchers, the engine and the minifilter before removing the DOS device, then
            // clears the Explorer keys only when removal succeeds. A failure returns false and
            // keeps the letter.
            if (DriveLetter != DomainConstants.UnassignedDrive)
            {
                DomainDirector.WatchedFoldersCollection.StopWatchingFolders();
                DomainDirector.SyncDriveEngine.StopProcessing();
                DomainDirector.SyncDriveEngine.StopPollingTheVault();
                DomainDirector.MinifilterCommsManager.Detach(DriveLetter);
                bool unMapped = Imports.DefineDosDevice(DDD_REMOVE_DEFINITION, DriveLetter + ":", DriveFolderUnderAppData);
                if (unMapped)
                {
                    try
                    {
                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + DriveLetter);
                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\" + DriveLetter);
                    }
                    catch (Exception)
                    {
                        // Do nothing
                    }
                    Log.LogDebug1("Request to unmap drive successful");
                    DriveLetter = DomainConstants.UnassignedDrive;
                }
                else
                {
                    Log.LogError("Unable to unmap drive");
                    return false;
                }
            }
            // The registry's assigned drive is reset even when no drive was mapped.
            if(DomainDirector.ProviderManager != null && DomainDirector.ProviderManager.RegistryHandler != null)
            {
                DomainDirector.ProviderManager.RegistryHandler.AssignedVDrive = DomainConstants.UnassignedDrive.ToString();
            }

            Log.LogInformation("Drive unmapped");
            return true;
        }

        #endregion
        public void Activate(string driveFolderUnderAppData)
        {
            if (null == driveFolderUnderAppData)
            {
                throw new ArgumentNullException("driveFolderUnderAppData");
            }
            DriveFolderUnderAppData = driveFolderUnderAppData;
        }
    }
}

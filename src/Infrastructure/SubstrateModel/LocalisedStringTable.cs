/*
 * Picks the language for one process-wide StringTable, then serves every UI string from it through
 * static properties that use their own names as keys. SetLanguage tries three sources in turn.
 * First comes a command-line override made of a marker, a language identifier and a language file.
 * Next comes the lang argument, and last the first language of the first OPCO when nothing is
 * chosen yet. OverrideLanguage checks the file, loads it, switches the language and reports
 * whether this worked. CommandLineArgs must be assigned before SetLanguage runs, and all state is
 * static, so every caller in the process shares one table and one language.
 */
using JalvaRia.Common.Localisation;
using System.Resources;
using System;
using System.IO;

namespace Infrastructure.SubstrateModel
{
    /// <summary>
    /// A simple wrapper class around the thread-safe localisation string table, which just
    /// assists with set access to the localised strings.
    /// </summary>
    public class LocalisedStringTable
    {
        /// <summary>
        /// One shared table for the whole process. Every accessor below reads the language that is
        /// current at the time of the call.
        /// </summary>
        public static StringTable _StringTable = new StringTable();

        /// <summary>
        /// Has to be set before SetLanguage is called for the command-line override to work.
        /// </summary>
        protected static string[] _cmdLine = null;
        /// <summary>
        /// Stores the caller's array itself, not a copy, so later changes to its elements are seen
        /// by the next SetLanguage call; null, or fewer than three entries, means no override is
        /// tried.
        /// </summary>
        public static string[] CommandLineArgs  //All Command line arguments
        {
            get
            {
                return _cmdLine;
            }
            set
            {
                // Assigning here after SetLanguage has run changes nothing until SetLanguage is
                // called again, because only SetLanguage reads these arguments.
                _cmdLine = value;
            }
        }

        /// <summary>
        /// Current ISO code
        /// </summary>
        /// <returns>2 character code</returns>
        public static string GetISOCode()
        {
            // Gives the language actually in use, which may be different from the one that was
            // asked for.
            return _StringTable.ActualLanguage.IsoCode;
        }

        /// <summary>
        /// Set the language from the resource string UI value.
        /// </summary>
        /// <param name="lang">An ISO identifier.</param>
        public static void SetLanguage(string lang)
        {
            // Starts false so that, when no override is tried or the override fails, the lang
            // argument is applied below.
            bool langSet = false;

            // The override needs at least three arguments: a marker GUID, a language identifier
            // and a language file path.
            if (CommandLineArgs != null && CommandLineArgs.Length >= 3)
            {
                //check for '{3B885327-4AD6-4FFB-9EB2-4DD702C89E83}' - unique identifier
                if (CommandLineArgs[0].ToString() == "{3B885327-4AD6-4FFB-9EB2-4DD702C89E83}")
                {
                    // Worked case: arguments {marker, "fr", "lang.res"} lead to
                    // OverrideLanguage("fr", "lang.res"); if that file exists, loads and defines
                    // "fr", langSet becomes true and the lang argument is never applied. The
                    // marker test above uses string equality, which is exact and case-sensitive,
                    // and a fourth or later argument is ignored.
                    langSet = OverrideLanguage(CommandLineArgs[1].ToString(), CommandLineArgs[2].ToString());
                }
            }

            // The lang argument is used only when the override was not applied or did not work.
            if (!langSet)
            {
                // How the setter treats an identifier it does not know is up to StringTable; the
                // null check that follows covers a request that leaves ActualLanguage null.
                _StringTable.CurrentLanguage = lang;
            }

            // With no language chosen yet (a new install), the first OPCO's language is used.
            if (_StringTable.ActualLanguage == null && _StringTable.OPCos.Count > 0)
            {
                // Only OPCos.Count is checked, so this relies on that first OPCO having at least
                // one entry in Languages. The step runs once with no check afterwards, and
                // GetISOCode reads ActualLanguage.IsoCode, so it depends on one of these steps
                // having left ActualLanguage set.
                _StringTable.CurrentLanguage = _StringTable.OPCos[0].Languages[0];
            }
        }

        /// <summary>
        /// Override defualt language file (resources) with the one supplied in the command line.
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        protected static bool OverrideLanguage(string identifier, string file)
        {
            // Becomes true only after the identifier is found in the loaded table and made
            // current; every other path returns false.
            bool setLang = false;

            // A missing file skips the load and returns false without throwing. A badly formed
            // path, though, throws from the FileInfo constructor, outside the try block.
            FileInfo fi = new FileInfo(file);
            // FileInfo.Exists is false for a missing file and also for a path that names a
            // directory, so neither case reaches Load.
            if (fi.Exists)
            {
                // Anything thrown by Load, the Languages lookup or the CurrentLanguage setter is
                // caught below, so an unreadable or malformed file makes the method return false
                // instead of throwing to SetLanguage's caller.
                try
                {
                    //set the language file
                    _StringTable.Load(file);

                    //set the language
                    if (_StringTable.Languages.ContainsKey(identifier))
                    {
                        // A file that loads but lacks the identifier gives false, even though Load
                        // may already have changed the table's contents.
                        _StringTable.CurrentLanguage = identifier;
                        // Set only after the assignment, so if the setter throws, the catch leaves
                        // this false.
                        setLang = true;
                    }
                }
                catch (Exception)  //silently fail - leaving the default language set
                    { }
            }
            // SetLanguage treats a false result as the signal to apply its own lang argument
            // instead.
            return setLang;
        }




/////////////////////////////////////////////////////////
#region Generated localised string accessors
/////////////////////////////////////////////////////////

		public static string AuthenticationFailed
		{
			get
			{
				// Each accessor looks up its own name as the key, so a property must not be
				// renamed without also renaming the matching resource entry.
				return _StringTable["AuthenticationFailed"];
			}
		}
		/// <summary>
		/// The properties in this region all follow one pattern and stand alone, so their order has
		/// no effect on lookup; a new string needs a property here whose key string matches an
		/// entry in the language resources.
		/// </summary>
		public static string automaticallyDetectRadioButton
		{
			get
			{
				return _StringTable["automaticallyDetectRadioButton"];
			}
		}
		public static string backupCancelBtn
		{
			get
			{
				return _StringTable["backupCancelBtn"];
			}
		}
		/// <summary>
		/// backupLbl, backupTabPage and backupCancelBtn are separate keys, each looked up on its
		/// own, so each can carry its own translation.
		/// </summary>
		public static string backupLbl
		{
			get
			{
				return _StringTable["backupLbl"];
			}
		}
		public static string backupTabPage
		{
			get
			{
				return _StringTable["backupTabPage"];
			}
		}
		public static string btnPrevious
		{
			get
			{
				return _StringTable["btnPrevious"];
			}
		}
		/// <summary>
		/// CancelBtn is one of several cancel keys, alongside backupCancelBtn, generalCancelBtn,
		/// mobileCancelBtn, proxyCancelBtn and CancelLoginButton; each is a distinct lookup, so
		/// changing one entry leaves the others as they are.
		/// </summary>
		public static string CancelBtn
		{
			get
			{
				return _StringTable["CancelBtn"];
			}
		}
		public static string CancelLoginButton
		{
			get
			{
				return _StringTable["CancelLoginButton"];
			}
		}
		public static string capacityLbl
		{
			get
			{
				return _StringTable["capacityLbl"];
			}
		}
		public static string ConfirmBtn
		{
			get
			{
				return _StringTable["ConfirmBtn"];
			}
		}
		public static string ConnectionError
		{
			get
			{
				return _StringTable["ConnectionError"];
			}
		}
		public static string ContinueNewAccountCheckBox
		{
			get
			{
				return _StringTable["ContinueNewAccountCheckBox"];
			}
		}
		public static string DeleteConfirmMessageBoxTitle
		{
			get
			{
				return _StringTable["DeleteConfirmMessageBoxTitle"];
			}
		}
		public static string DownloadAndInstall
		{
			get
			{
				return _StringTable["DownloadAndInstall"];
			}
		}
		public static string EmptyHostWarning
		{
			get
			{
				return _StringTable["EmptyHostWarning"];
			}
		}
		public static string EmptyPortWarning
		{
			get
			{
				return _StringTable["EmptyPortWarning"];
			}
		}
		public static string enablePopupNotificationsCheckBox
		{
			get
			{
				return _StringTable["enablePopupNotificationsCheckBox"];
			}
		}
		public static string EnteredDifferentAccount
		{
			get
			{
				return _StringTable["EnteredDifferentAccount"];
			}
		}
		public static string ErrorAttachingRepository
		{
			get
			{
				return _StringTable["ErrorAttachingRepository"];
			}
		}
		public static string ErrorConnectAuthServer
		{
			get
			{
				return _StringTable["ErrorConnectAuthServer"];
			}
		}
		public static string ErrorConnectVaultServer
		{
			get
			{
				return _StringTable["ErrorConnectVaultServer"];
			}
		}
		public static string ErrorOpeningPersistenceDatabase
		{
			get
			{
				return _StringTable["ErrorOpeningPersistenceDatabase"];
			}
		}
		public static string ForgotPasswordLink
		{
			get
			{
				return _StringTable["ForgotPasswordLink"];
			}
		}
		/// <summary>
		/// generalApplyBtn, mobileApplyBtn and proxyApplyBtn are likewise distinct keys; nothing
		/// here makes one fall back to another.
		/// </summary>
		public static string generalApplyBtn
		{
			get
			{
				return _StringTable["generalApplyBtn"];
			}
		}
		public static string generalCancelBtn
		{
			get
			{
				return _StringTable["generalCancelBtn"];
			}
		}
		public static string generalTabPage
		{
			get
			{
				return _StringTable["generalTabPage"];
			}
		}
		public static string hostLbl
		{
			get
			{
				return _StringTable["hostLbl"];
			}
		}
		public static string InformUserUpdateMenuItem
		{
			get
			{
				return _StringTable["InformUserUpdateMenuItem"];
			}
		}
		public static string keepMeSignedInCheckBox
		{
			get
			{
				return _StringTable["keepMeSignedInCheckBox"];
			}
		}
		/// <summary>
		/// These keys sort as text, so label10 sits between label1 and label2; the digits are part
		/// of the key string and must match the resource entry exactly.
		/// </summary>
		public static string label1
		{
			get
			{
				return _StringTable["label1"];
			}
		}
		public static string label10
		{
			get
			{
				return _StringTable["label10"];
			}
		}
		public static string label2
		{
			get
			{
				return _StringTable["label2"];
			}
		}
		public static string label3
		{
			get
			{
				return _StringTable["label3"];
			}
		}
		public static string label4
		{
			get
			{
				return _StringTable["label4"];
			}
		}
		public static string label5
		{
			get
			{
				return _StringTable["label5"];
			}
		}
		public static string label6
		{
			get
			{
				return _StringTable["label6"];
			}
		}
		public static string label7
		{
			get
			{
				return _StringTable["label7"];
			}
		}
		public static string label8
		{
			get
			{
				return _StringTable["label8"];
			}
		}
		public static string label9
		{
			get
			{
				return _StringTable["label9"];
			}
		}
		public static string labelCopyright
		{
			get
			{
				return _StringTable["labelCopyright"];
			}
		}
		public static string License
		{
			get
			{
				return _StringTable["License"];
			}
		}
		public static string linkFaqs
		{
			get
			{
				return _StringTable["linkFaqs"];
			}
		}
		public static string LoginButton
		{
			get
			{
				return _StringTable["LoginButton"];
			}
		}
		public static string LoginSettingsLabel
		{
			get
			{
				return _StringTable["LoginSettingsLabel"];
			}
		}
		public static string LoginTitle
		{
			get
			{
				return _StringTable["LoginTitle"];
			}
		}
		public static string MandatoryUpdate
		{
			get
			{
				return _StringTable["MandatoryUpdate"];
			}
		}
		public static string MandatoryUpdateError
		{
			get
			{
				return _StringTable["MandatoryUpdateError"];
			}
		}
		public static string manuallyEnterRadioButton
		{
			get
			{
				return _StringTable["manuallyEnterRadioButton"];
			}
		}
		public static string manualProxySettingsGroupBox
		{
			get
			{
				return _StringTable["manualProxySettingsGroupBox"];
			}
		}
		public static string mobileApplyBtn
		{
			get
			{
				return _StringTable["mobileApplyBtn"];
			}
		}
		public static string mobileCancelBtn
		{
			get
			{
				return _StringTable["mobileCancelBtn"];
			}
		}
		public static string mobileTabPage
		{
			get
			{
				return _StringTable["mobileTabPage"];
			}
		}
		public static string modemStatusGroupBox
		{
			get
			{
				return _StringTable["modemStatusGroupBox"];
			}
		}
		public static string msgAbout
		{
			get
			{
				return _StringTable["msgAbout"];
			}
		}
		public static string msgAuthenticating
		{
			get
			{
				return _StringTable["msgAuthenticating"];
			}
		}
		/// <summary>
		/// msgByte and msgBytes are separate keys; choosing between them is left to the caller,
		/// since nothing in this class looks at a number.
		/// </summary>
		public static string msgByte
		{
			get
			{
				return _StringTable["msgByte"];
			}
		}
		public static string msgBytes
		{
			get
			{
				return _StringTable["msgBytes"];
			}
		}
		public static string msgCapacityUsed
		{
			get
			{
				return _StringTable["msgCapacityUsed"];
			}
		}
		public static string msgConnectionProblem
		{
			get
			{
				return _StringTable["msgConnectionProblem"];
			}
		}
		public static string msgErrorDetected
		{
			get
			{
				return _StringTable["msgErrorDetected"];
			}
		}
		public static string msgErrorLoadingConfiguration
		{
			get
			{
				return _StringTable["msgErrorLoadingConfiguration"];
			}
		}
		/// <summary>
		/// msgGB, msgKB and msgMB are plain lookups too; this class does no size formatting and
		/// chooses no unit.
		/// </summary>
		public static string msgGB
		{
			get
			{
				return _StringTable["msgGB"];
			}
		}
		public static string msgIncorrectUsernamePassword
		{
			get
			{
				return _StringTable["msgIncorrectUsernamePassword"];
			}
		}
		public static string msgKB
		{
			get
			{
				return _StringTable["msgKB"];
			}
		}
		public static string msgLoggedIn
		{
			get
			{
				return _StringTable["msgLoggedIn"];
			}
		}
		public static string msgMB
		{
			get
			{
				return _StringTable["msgMB"];
			}
		}
		/// <summary>
		/// msgNo and msgYes share a prefix with msgNoSearchingDevice, msgYesConnecting and the
		/// other msgYes keys, but each is its own entry; a shared prefix gives no fallback from one
		/// key to another in this code.
		/// </summary>
		public static string msgNo
		{
			get
			{
				return _StringTable["msgNo"];
			}
		}
		public static string msgNoSearchingDevice
		{
			get
			{
				return _StringTable["msgNoSearchingDevice"];
			}
		}
		public static string msgNoUSBModemNotAttached
		{
			get
			{
				return _StringTable["msgNoUSBModemNotAttached"];
			}
		}
		public static string msgOutOfSpace
		{
			get
			{
				return _StringTable["msgOutOfSpace"];
			}
		}
		public static string msgPauseSyncing
		{
			get
			{
				return _StringTable["msgPauseSyncing"];
			}
		}
		public static string msgRebootToComplete
		{
			get
			{
				return _StringTable["msgRebootToComplete"];
			}
		}
		public static string msgResumeSyncing
		{
			get
			{
				return _StringTable["msgResumeSyncing"];
			}
		}
		public static string msgServiceNotRunning
		{
			get
			{
				return _StringTable["msgServiceNotRunning"];
			}
		}
		public static string msgSuspendedAccount
		{
			get
			{
				return _StringTable["msgSuspendedAccount"];
			}
		}
		public static string msgYes
		{
			get
			{
				return _StringTable["msgYes"];
			}
		}
		public static string msgYesConnecting
		{
			get
			{
				return _StringTable["msgYesConnecting"];
			}
		}
		public static string msgYesNetwork
		{
			get
			{
				return _StringTable["msgYesNetwork"];
			}
		}
		public static string msgYesNoSimCard
		{
			get
			{
				return _StringTable["msgYesNoSimCard"];
			}
		}
		public static string msgYesNotConnectedToService
		{
			get
			{
				return _StringTable["msgYesNotConnectedToService"];
			}
		}
		public static string msgYesSearchingNetwork
		{
			get
			{
				return _StringTable["msgYesSearchingNetwork"];
			}
		}
		public static string msgYouAreUsingXpercentageOfYourStorage
		{
			get
			{
				// Other code may place the percentage into this text; the key name only suggests a
				// placeholder, and the text itself is not shown here.
				return _StringTable["msgYouAreUsingXpercentageOfYourStorage"];
			}
		}
		public static string NeedNetworkOnFirstRun
		{
			get
			{
				return _StringTable["NeedNetworkOnFirstRun"];
			}
		}
		public static string NewFilesAdded
		{
			get
			{
				return _StringTable["NewFilesAdded"];
			}
		}
		public static string NoNetworkAvailable
		{
			get
			{
				return _StringTable["NoNetworkAvailable"];
			}
		}
		public static string noProxyRadioButton
		{
			get
			{
				return _StringTable["noProxyRadioButton"];
			}
		}
		public static string NotificationSettingsGroup
		{
			get
			{
				return _StringTable["NotificationSettingsGroup"];
			}
		}
		public static string NotYetRegisteredLink
		{
			get
			{
				return _StringTable["NotYetRegisteredLink"];
			}
		}
		public static string OfflineNotification
		{
			get
			{
				return _StringTable["OfflineNotification"];
			}
		}
		public static string okButton
		{
			get
			{
				return _StringTable["okButton"];
			}
		}
		/// <summary>
		/// PasswordLabel and passwordLbl are two different properties with two different key
		/// strings; this class passes each spelling unchanged to the indexer, and any case handling
		/// belongs to StringTable.
		/// </summary>
		public static string PasswordLabel
		{
			get
			{
				return _StringTable["PasswordLabel"];
			}
		}
		public static string passwordLbl
		{
			get
			{
				return _StringTable["passwordLbl"];
			}
		}
		public static string pauseAllCheckBox
		{
			get
			{
				return _StringTable["pauseAllCheckBox"];
			}
		}
		public static string pauseAllWhileRoamingCheckBox
		{
			get
			{
				return _StringTable["pauseAllWhileRoamingCheckBox"];
			}
		}
		public static string portLbl
		{
			get
			{
				return _StringTable["portLbl"];
			}
		}
		public static string proxyApplyBtn
		{
			get
			{
				return _StringTable["proxyApplyBtn"];
			}
		}
		public static string ProxyAuthFailure
		{
			get
			{
				return _StringTable["ProxyAuthFailure"];
			}
		}
		public static string proxyCancelBtn
		{
			get
			{
				return _StringTable["proxyCancelBtn"];
			}
		}
		public static string ProxyChangeWarning
		{
			get
			{
				return _StringTable["ProxyChangeWarning"];
			}
		}
		public static string proxySettingsTabPage
		{
			get
			{
				return _StringTable["proxySettingsTabPage"];
			}
		}
		public static string proxyUserNameLabel
		{
			get
			{
				return _StringTable["proxyUserNameLabel"];
			}
		}
		public static string roamingStatus
		{
			get
			{
				return _StringTable["roamingStatus"];
			}
		}
		/// <summary>
		/// RunningOutOfSpace, msgOutOfSpace and StorageMaxed are separate entries; this class does
		/// not choose among them.
		/// </summary>
		public static string RunningOutOfSpace
		{
			get
			{
				return _StringTable["RunningOutOfSpace"];
			}
		}
		public static string SelectedFolderIsTooLargeExtraText
		{
			get
			{
				return _StringTable["SelectedFolderIsTooLargeExtraText"];
			}
		}
		public static string SelectedFolderIsTooLargeToBeBackedUp
		{
			get
			{
				return _StringTable["SelectedFolderIsTooLargeToBeBackedUp"];
			}
		}
		public static string SettingsChangedAtLoginWarning
		{
			get
			{
				return _StringTable["SettingsChangedAtLoginWarning"];
			}
		}
		public static string SettingsTitle
		{
			get
			{
				return _StringTable["SettingsTitle"];
			}
		}
		public static string startSyncCheckBox
		{
			get
			{
				return _StringTable["startSyncCheckBox"];
			}
		}
		public static string startupSettingsGroupBox
		{
			get
			{
				return _StringTable["startupSettingsGroupBox"];
			}
		}
		public static string StorageMaxed
		{
			get
			{
				return _StringTable["StorageMaxed"];
			}
		}
		public static string StorageNowAvailable
		{
			get
			{
				return _StringTable["StorageNowAvailable"];
			}
		}
		public static string StorageSettingsGroupBox
		{
			get
			{
				return _StringTable["StorageSettingsGroupBox"];
			}
		}
		public static string SyncComplete
		{
			get
			{
				return _StringTable["SyncComplete"];
			}
		}
		public static string SyncErrors
		{
			get
			{
				return _StringTable["SyncErrors"];
			}
		}
		public static string SyncingBackupsPausedOnMobileBroadband
		{
			get
			{
				return _StringTable["SyncingBackupsPausedOnMobileBroadband"];
			}
		}
		public static string SyncingBackupsPausedWhileRoaming
		{
			get
			{
				return _StringTable["SyncingBackupsPausedWhileRoaming"];
			}
		}
		public static string SyncPaused
		{
			get
			{
				return _StringTable["SyncPaused"];
			}
		}
		public static string SyncPending
		{
			get
			{
				return _StringTable["SyncPending"];
			}
		}
		public static string SyncProgress
		{
			get
			{
				return _StringTable["SyncProgress"];
			}
		}
		public static string TarrifRedirectPart1
		{
			get
			{
				// The tariff redirect message is split into three keyed parts that callers put
				// together in order.
				return _StringTable["TarrifRedirectPart1"];
			}
		}
		/// <summary>
		/// Part1, Part2 and Part3 are each looked up when read, so they come from one language only
		/// if no SetLanguage call falls between the three reads.
		/// </summary>
		public static string TarrifRedirectPart2
		{
			get
			{
				return _StringTable["TarrifRedirectPart2"];
			}
		}
		public static string TarrifRedirectPart3
		{
			get
			{
				return _StringTable["TarrifRedirectPart3"];
			}
		}
		public static string TextBoxIfYouContinue
		{
			get
			{
				return _StringTable["TextBoxIfYouContinue"];
			}
		}
		public static string toolStripMenuAbout
		{
			get
			{
				return _StringTable["toolStripMenuAbout"];
			}
		}
		public static string toolStripMenuExit
		{
			get
			{
				return _StringTable["toolStripMenuExit"];
			}
		}
		/// <summary>
		/// The toolStripMenu keys are not all in alphabetical order here (Logout comes before
		/// Help); the order has no effect, because each property reads only its own key.
		/// </summary>
		public static string toolStripMenuLogout
		{
			get
			{
				return _StringTable["toolStripMenuLogout"];
			}
		}
		public static string toolStripMenuHelp
		{
			get
			{
				return _StringTable["toolStripMenuHelp"];
			}
		}
		/// <summary>
		/// toolStripMenuHelp and toolStripMenuHelpExpand are distinct keys, and neither is built
		/// from the other in this class.
		/// </summary>
		public static string toolStripMenuHelpExpand
		{
			get
			{
				return _StringTable["toolStripMenuHelpExpand"];
			}
		}
		public static string toolStripMenuOpenSyncDrive
		{
			get
			{
				return _StringTable["toolStripMenuOpenSyncDrive"];
			}
		}
		public static string toolStripMenuPause
		{
			get
			{
				return _StringTable["toolStripMenuPause"];
			}
		}
		public static string toolStripMenuSettings
		{
			get
			{
				return _StringTable["toolStripMenuSettings"];
			}
		}
		public static string toolStripMenuSyncDriveCloudWebsite
		{
			get
			{
				return _StringTable["toolStripMenuSyncDriveCloudWebsite"];
			}
		}
		public static string toolStripMenuUpgrade
		{
			get
			{
				return _StringTable["toolStripMenuUpgrade"];
			}
		}
		public static string toolStripMenuWizard
		{
			get
			{
				return _StringTable["toolStripMenuWizard"];
			}
		}
		public static string Trademark
		{
			get
			{
				return _StringTable["Trademark"];
			}
		}
		public static string trayItemCapacity
		{
			get
			{
				return _StringTable["trayItemCapacity"];
			}
		}
		public static string txtFinish
		{
			get
			{
				return _StringTable["txtFinish"];
			}
		}
		public static string txtNext
		{
			get
			{
				return _StringTable["txtNext"];
			}
		}
		public static string UnexpectedError
		{
			get
			{
				return _StringTable["UnexpectedError"];
			}
		}
		/// <summary>
		/// UpdateAvailableButton1 and UpdateAvailableButton2 are numbered keys; the digit is part
		/// of the key string.
		/// </summary>
		public static string UpdateAvailableButton1
		{
			get
			{
				return _StringTable["UpdateAvailableButton1"];
			}
		}
		public static string UpdateAvailableButton2
		{
			get
			{
				return _StringTable["UpdateAvailableButton2"];
			}
		}
		public static string updateAvailableToolStripMenuItem
		{
			get
			{
				return _StringTable["updateAvailableToolStripMenuItem"];
			}
		}
		public static string UpdateDownloadDescription
		{
			get
			{
				return _StringTable["UpdateDownloadDescription"];
			}
		}
		/// <summary>
		/// UpdateFailMandatory and UpdateFailVoluntary, like MandatoryUpdate and VoluntaryUpdate,
		/// come in pairs; this class returns either text on request and never picks between them.
		/// </summary>
		public static string UpdateFailMandatory
		{
			get
			{
				return _StringTable["UpdateFailMandatory"];
			}
		}
		public static string UpdateFailVoluntary
		{
			get
			{
				return _StringTable["UpdateFailVoluntary"];
			}
		}
		public static string UpdateMessageTitle
		{
			get
			{
				return _StringTable["UpdateMessageTitle"];
			}
		}
		public static string upgradeBtn
		{
			get
			{
				return _StringTable["upgradeBtn"];
			}
		}
		public static string UsageNotLoggedIn
		{
			get
			{
				return _StringTable["UsageNotLoggedIn"];
			}
		}
		public static string USBModemDefaultDescription
		{
			get
			{
				return _StringTable["USBModemDefaultDescription"];
			}
		}
		public static string USBModemVendorDescription
		{
			get
			{
				return _StringTable["USBModemVendorDescription"];
			}
		}
		/// <summary>
		/// UserNameLabel and proxyUserNameLabel are separate entries, so the two can be translated
		/// differently.
		/// </summary>
		public static string UserNameLabel
		{
			get
			{
				return _StringTable["UserNameLabel"];
			}
		}
		public static string vmbDetected
		{
			get
			{
				return _StringTable["vmbDetected"];
			}
		}
		public static string VoluntaryUpdate
		{
			get
			{
				return _StringTable["VoluntaryUpdate"];
			}
		}
		public static string VoluntaryUpdateError
		{
			get
			{
				return _StringTable["VoluntaryUpdateError"];
			}
		}
		public static string WarningCancelledMandatoryUpdate
		{
			get
			{
				return _StringTable["WarningCancelledMandatoryUpdate"];
			}
		}
		public static string WizardForm
		{
			get
			{
				return _StringTable["WizardForm"];
			}
		}
		/// <summary>
		/// ErrorRetrievingOfflineCachedData and OverQuota sit outside the alphabetical run; their
		/// place has no effect on lookup, which goes by key only.
		/// </summary>
		public static string ErrorRetrievingOfflineCachedData
		{
			get
			{
				return _StringTable["ErrorRetrievingOfflineCachedData"];
			}
		}
		public static string OverQuota
		{
			get
			{
				// The property name and the key are the same text; the compiler checks the
				// property name but not the string literal, so a mismatch would show up only when
				// the lookup runs.
				return _StringTable["OverQuota"];
			}
		}
/////////////////////////////////////////////////////////////
#endregion
/////////////////////////////////////////////////////////////
	}
}

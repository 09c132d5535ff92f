/*
 * Lazily creates one shared director the first time GetCurrent is called. Its constructor builds
 * seven feature managers, keeps each one in a field and adds it to the inherited FeatureManagers
 * collection in a fixed order, from CommandLineManager first to LoginStatusManager last. The
 * static shortcut properties all go through GetCurrent. So the first use of any shortcut, such as
 * ApplicationUpdateManager reading ApplicationDirector.CommandLineManager, constructs the director
 * and all of its managers.
 */
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    /// <summary>
    /// Exposes each manager twice: as a static shortcut that reads through the shared instance, and
    /// as an instance property on whichever director object is in hand.
    /// </summary>
    public class ApplicationDirector : LayerDirectorBase
    {
        /// <summary>
        /// Holds the shared director; it stays null until the first GetCurrent call assigns it.
        /// </summary>
        private static ApplicationDirector _current = null;

        /// <summary>
        /// The new modifier hides the base class's GetCurrent. A call typed as ApplicationDirector
        /// returns this instance, but a call made through LayerDirectorBase binds to the base
        /// method.
        /// </summary>
        public new static ApplicationDirector GetCurrent()
        {
            if (_current == null)
                _current = new ApplicationDirector();
            return _current;
        } /* GetCurrent */

        /// <summary>
        /// Each shortcut calls GetCurrent() on every access and returns whatever that director's
        /// instance property currently holds.
        /// </summary>
        public static CommandLineManager CommandLineManager { get { return GetCurrent().CommandLineManagerInstance; } }
        public static CrashReportManager CrashReportManager { get { return GetCurrent().CrashReportManagerInstance; } }

        public static PathManager PathManager { get { return GetCurrent().PathManagerInstance; } }
        public static AuthManager AuthManager { get { return GetCurrent().AuthManagerInstance; } }
        public static ApplicationUpdateManager AppUpdateManager { get { return GetCurrent().ApplicationUpdateManagerInstance; } }
        public static USBModemManager USBModemManager { get { return GetCurrent().USBModemManagerInstance; } }

        public static LoginStatusManager LoginStatusManager { get { return GetCurrent().LoginStatusManagerInstance; } }


        private CommandLineManager _commandLineManager;
        private CrashReportManager _crashReportManager;
        private PathManager _pathManager;
        private AuthManager _authManager;
        private ApplicationUpdateManager _applicationUpdateManager;
        private USBModemManager _usbModemManager;
        private LoginStatusManager _loginStatusManager;
        /// <summary>
        /// A setter replaces the field only. The manager added to FeatureManagers in the
        /// constructor stays registered, while the static shortcuts start returning the new object.
        /// </summary>
        public CommandLineManager CommandLineManagerInstance
        {
            get { return _commandLineManager; }
            set { _commandLineManager = value; }
        }
        public CrashReportManager CrashReportManagerInstance
        {
            get { return _crashReportManager; }
            set { _crashReportManager = value; }
        }
        public PathManager PathManagerInstance
        {
            get { return _pathManager; }
            set { _pathManager = value; }
        }
        public AuthManager AuthManagerInstance
        {
            get { return _authManager; }
            set { _authManager = value; }
        }
        public ApplicationUpdateManager ApplicationUpdateManagerInstance
        {
            get { return _applicationUpdateManager; }
            set { _applicationUpdateManager = value; }
        }
        public USBModemManager USBModemManagerInstance
        {
            get { return _usbModemManager; }
            set { _usbModemManager = value; }
        }

        public LoginStatusManager LoginStatusManagerInstance
        {
            get { return _loginStatusManager; }
            set { _loginStatusManager = value; }
        }

        public override string Title { get { return "ApplicationDirector"; } }

        /// <summary>
        /// Each manager is created and then immediately added to FeatureManagers. The order below
        /// is therefore the order of the collection.
        /// </summary>
        public ApplicationDirector()
        {
            CommandLineManagerInstance = new CommandLineManager();
            FeatureManagers.Add(CommandLineManagerInstance);

            CrashReportManagerInstance = new CrashReportManager();
            FeatureManagers.Add(CrashReportManagerInstance);

            PathManagerInstance = new PathManager();
            FeatureManagers.Add(PathManagerInstance);
            
            AuthManagerInstance = new AuthManager();
            FeatureManagers.Add(AuthManagerInstance);

            // Registered after CommandLineManager and PathManager, both of which its Initialize
            // and update paths read through the director.
            ApplicationUpdateManagerInstance = new ApplicationUpdateManager();
            FeatureManagers.Add(ApplicationUpdateManagerInstance);

            USBModemManagerInstance = new USBModemManager();
            FeatureManagers.Add(USBModemManagerInstance);

            LoginStatusManagerInstance = new LoginStatusManager();
            FeatureManagers.Add(LoginStatusManagerInstance);

        } /* ctor */

    } /* ApplicationDirector */

} /* namespace JalvaRia.SyncDrive.Application.TaskModel */

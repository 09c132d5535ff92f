/*
 * Signs the user in to the authentication server and keeps the resulting sign-in state for the
 * rest of the application. Authenticate checks a username and password and compares the returned
 * LCID with the one held by PersistenceManager. On a first run or a match it stores the LCID,
 * refresh token and tenant id and marks the session active. On a mismatch it returns
 * MismatchedLCIDs, and FixMismatchedLCIDs can then wipe the local drive folder and database before
 * storing the new identity. Reauthenticate lets one thread at a time renew the session with the
 * stored refresh token, falling back to the credentials dialog through UserLogin, while other
 * threads wait on a shared ManualResetEvent and read the shared result. The small Reauthenticate
 * class sends RESTModel's on-demand authentication requests here, and EventLogger writes feature
 * events to the debug log.
 */
using System;

using System.Threading;

using System.IO;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;

namespace JalvaRia.SyncDrive.Application.TaskModel {
    /// <summary>
    /// User Authentication Manager component
    /// </summary>
    public class AuthManager : IFeatureManager, IDisposable {
        public delegate void UserLoggedIn();
        /// <summary>
        /// Raised by InformUserLoggedIn only when the session flag goes from inactive to active, so
        /// repeated sign-ins within one session raise it once.
        /// </summary>
        public event UserLoggedIn OnUserLoggedIn;

        public delegate void UserLoggedOut();
        /// <summary>
        /// Raised only by SessionDelete, and only when the server reports that the session was
        /// deleted.
        /// </summary>
        public event UserLoggedOut OnUserLoggedOut;

        public delegate void UserReauthenticated();
        /// <summary>
        /// Raised by the parameterless Reauthenticate after a successful renewal, right after
        /// OnUserLoggedIn has had its chance to fire.
        /// </summary>
        public event UserReauthenticated OnUserReauthenticated;

        public delegate void UserCancelledReauthentication();
        /// <summary>
        /// Raised when the login dialog opened during a reauthentication reports that the user
        /// cancelled.
        /// </summary>
        public event UserCancelledReauthentication OnUserCancelledReauthentication;

        /// <summary>
        /// Created lazily by CreateAuth. ResetAuth and Dispose close it and set it to null, so the
        /// next CreateAuth builds a fresh one.
        /// </summary>
        public Auth Auth { get; private set; }
        /// <summary>
        /// Holds the last server answer (lcid, tokens, tenant id). Each Authenticate or
        /// Reauthenticate call overwrites it, including with null when the server returns nothing.
        /// The parameterless Reauthenticate, FixMismatchedLCIDs and SessionDelete read its fields,
        /// so a sign-in must have succeeded first.
        /// </summary>
        public UserAuth UserAuth { get; private set; }
        /// <summary>
        /// Set by InformUserLoggedIn and cleared only by a successful SessionDelete.
        /// </summary>
        public bool SessionActive {
            get { return _sessionActive; }
        }
        /// <summary>
        /// The provider last passed to UserLogin. The parameterless Reauthenticate reuses it to
        /// reopen the login dialog, and it stays null until UserLogin has run.
        /// </summary>
        public ICredentialsProvider CredentialsProvider {
            get { return _credentialsProvider; }
        }

        private bool _sessionActive = false;
        /// <summary>
        /// Non-null exactly while one thread is running a reauthentication. ClearToAuthenticate
        /// creates it under the lock, and the running thread sets, closes and clears it when done.
        /// </summary>
        private ManualResetEvent _eventReauthenticating = null;
        /// <summary>
        /// Guards the check-and-create of _eventReauthenticating, so two threads cannot both become
        /// the running thread.
        /// </summary>
        private object _lockReauthenticatingEvent;
        private ICredentialsProvider _credentialsProvider;
        /// <summary>
        /// Result of the latest reauthentication, shared by the running thread and every waiting
        /// thread. It is reset to false at the start of a run and set to true only on success.
        /// </summary>
        private bool _authenticationResult = false;
        /// <summary>
        /// Nothing in this class sets it to true, so Authenticate uses Auth.AuthenticateUser.
        /// </summary>
        private bool _useTestAuth = false;

        public AuthManager() {
            _lockReauthenticatingEvent = new object();
        }
        
        #region IFeatureManager Members

        public string Title {
            get { return "AuthManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer) {
        }

        /// <summary>
        /// Closes the connection object and any pending reauthentication event without raising
        /// events or touching the stored credentials.
        /// </summary>
        public void Dispose() {
            if (null != Auth){
                Auth.Close();
                Auth = null;
            }
            if (null != _eventReauthenticating)
            {
                _eventReauthenticating.Close();
                _eventReauthenticating = null;
            }
        }

        public void StatusQuery(TextWriter writer) {
            if (null == Auth) {
                writer.WriteLine("Auth == null");
            }
            else {
                writer.WriteLine("Auth Settings:");
                writer.WriteLine("Cookies: " + (String.IsNullOrEmpty(Auth.Cookie) ? "<NULL>" : Auth.Cookie));
            }
        }

        #endregion

        /// <summary>
        /// Drops the current Auth, so the next CreateAuth constructs a new one from the current
        /// configuration.
        /// </summary>
        public void ResetAuth() {
            if (null != Auth)
            {
                Auth.Close();
                Auth = null;
            }
        }

        /// <summary>
        /// Create Auth object
        /// </summary>
        public void CreateAuth()
        {

            // Builds Auth only when none exists, so repeated calls reuse the same connection
            // object. A connection failure is rethrown unchanged. Any other failure is logged as
            // fatal and replaced by ExecException(3).
            JalvaRia.Common.Log.LogInformation("Connecting to Authentication server");

			try {
				if (null == Auth) Auth = new Auth(InfrastructureDirector.PersistenceManager.Configuration, WireStatistics.Instance);
			} catch (JalvaRia.SyncDrive.Domain.RESTModel.DVConnectionException e) {
                JalvaRia.Common.Log.LogError("Unable to connect to Authentication server", e);
				throw;
			} catch (Exception e) {
                JalvaRia.Common.Log.LogError("Error connecting to Authentication server", e);
                JalvaRia.Common.Log.LogFatal("Application terminated abnormally");
				throw new ExecException(3);
			}
        }

        /// <summary>
        /// Does not throw for failures inside the try. Server and connection exceptions are mapped
        /// to LoginStates values, and only the first-run and LCID-match paths store credentials and
        /// raise OnUserLoggedIn.
        /// </summary>
        public LoginStates Authenticate(string username, string password)
        {
            try
            {
                // The stored credentials are retrieved before GetLcidAndRefreshToken below reads
                // the previously stored LCID.
                CreateAuth();
                InfrastructureDirector.PersistenceManager.RetrieveCredentials();
                RegistryProvider pr = new RegistryProvider();

                // An empty username returns BadCredentials without contacting the server. A null
                // username would throw here and end up as ServerError through the general catch.
                if (username.Length == 0)
                {
                    Log.LogDebug0("Program.Authenticate: return LoginStates.BadCredentials");
                    return LoginStates.BadCredentials;
                }


                if (this._useTestAuth)
                {
                    UserAuth = DomainDirector.ProviderManager.Vault.TESTAuthenticateUser(username, password);
                }
                else
                {
                    UserAuth = Auth.AuthenticateUser(username, password);
                }

				// Nothing is stored and no event is raised when the server returns no user.
				if (null == UserAuth) return LoginStates.Unauthenticated;

                String lcid = "";
                String rToken = "";

                // If reading fails with an encryption error, the error is only logged and lcid
                // stays empty, so the call is then treated as a new installation.
                try
                {
                    InfrastructureDirector.PersistenceManager.GetLcidAndRefreshToken(ref lcid, ref rToken);
                }
                catch (global::Infrastructure.SubstrateModel.RegistryConfig.PersistenceEncryptionException e)
                {
                    Log.LogError(e);
                }

                // An empty stored LCID means there is nothing to compare, so the new identity is
                // stored directly.
                if (string.IsNullOrEmpty(lcid)) 
				{
					Log.LogDebug0("Program.Authenticate: No LCID found in the registry - assuming new installation");
					Log.LogDebug0("Program.Authenticate: return LoginStates.Authenticated");
                    InfrastructureDirector.PersistenceManager.SetLcidAndRefreshToken(UserAuth.lcid, UserAuth.refresh_token);
                    InfrastructureDirector.PersistenceManager.StoreCredentials();

                    // A missing tenant id is stored as an empty string rather than null.
                    if (UserAuth.tenant_id == null)
                    {
                        pr.TenantId = "";
                    }
                    else
                    {
                        pr.TenantId = UserAuth.tenant_id;
                    }

                    InformUserLoggedIn();
                    return LoginStates.Authenticated;

                }

				// We have an LCID (from registry).
				// Check to see if it matches the currently authenticated LCID and continue
				// or display warning to user indicating the currently authenticated LCID does not match the 
				// LCID stored in the registry:
                Log.LogDebug0("Deciding if LCIDs are the same.");
                // Ordinal string comparison, so a stored "A1" against a returned "a1" counts as a
                // mismatch.
                if (lcid == UserAuth.lcid)
                {
					Log.LogDebug0("Program.Authenticate: LCIDs match.");
					Log.LogDebug0("Program.Authenticate: return LoginStates.Authenticated");
                    InfrastructureDirector.PersistenceManager.SetLcidAndRefreshToken(UserAuth.lcid, UserAuth.refresh_token);
                    InfrastructureDirector.PersistenceManager.StoreCredentials();
                    if (UserAuth.tenant_id == null)
                    {
                        pr.TenantId = "";
                    }
                    else
                    {
                        pr.TenantId = UserAuth.tenant_id;
                    }


                    InformUserLoggedIn();
					return LoginStates.Authenticated;
				}
				else 
				{
					Log.LogDebug0("Program.Authenticate: We have an LCID from the current authentication and a different LCID ");
					Log.LogDebug0("Program.Authenticate: from the registry from an earlier authentication - we need to ask user what to do");
					// Nothing is stored here. UserAuth keeps the new answer, which
					// FixMismatchedLCIDs later stores if the user accepts.
					return LoginStates.MismatchedLCIDs;
				}

			} catch (DVConnectionException dve) {

                // ProxyAuthRequired from the connection layer is reported as a proxy sign-in problem;
                // account failures arrive as DVAuthenticationException instead.
                if (dve.Code == DVConnectionException.ErrorCode.ProxyAuthRequired) {
                    return LoginStates.ProxyAuthRequired;
                } else if (dve.Code == DVConnectionException.ErrorCode.PartialContent) {
                    // Only this method maps PartialContent to its own state. The three-argument
                    // Reauthenticate reports it as ConnectionProblem.
                    return LoginStates.PartialContent;
                } else {
                    return LoginStates.ConnectionProblem;
                }

            } catch (DVAuthenticationException ) {
                return LoginStates.BadCredentials;
            } catch (DVSuspendedAccountException ) {
                return LoginStates.Suspended;
            } catch (Exception caught) {
                Log.LogError("Exception in Authenticate():\n\n", caught);
                if (null != caught.InnerException) {
                    Log.LogError("Inner Exception:\n\n", caught.InnerException);
                }
                // Every other exception, including ones from the persistence calls, is logged
                // together with its inner exception and reported as ServerError.
                return LoginStates.ServerError;
            }
        }

        /// <summary>
        /// This function is called when the user chooses to override discovered problem with 
        /// current Drive folder content.
        /// </summary>
        public LoginStates FixMismatchedLCIDs() {
			// Relies on UserAuth still holding the answer from the Authenticate call that returned
			// MismatchedLCIDs. Local content is removed first, then the database is flushed, and
			// only then are the new credentials stored.
			RegistryProvider pr = new RegistryProvider();

            Log.LogDebug0("User confirmed that old content should be locally deleted");

            // So as to not accidentally delete the wrong directory, we should do
            // simple tests on where the DriveFolderUnderAppData is...
            if (InfrastructureDirector.DiskManager.DriveFolderUnderAppData.Length < 24 ||
                !InfrastructureDirector.DiskManager.DriveFolderUnderAppData.Contains(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
            {
                // The path must be at least 24 characters long and contain the
                // LocalApplicationData path as a case-sensitive substring. Otherwise nothing is
                // deleted or stored.
                return LoginStates.Unauthenticated;
            }

            DirectoryInfo folder = new DirectoryInfo(InfrastructureDirector.DiskManager.DriveFolderUnderAppData);
            if (!folder.Exists) 
            {   
                // A missing folder also returns Unauthenticated, so the new LCID is not stored in
                // that case either.
                return LoginStates.Unauthenticated;
            }

			try {
				// A failed delete does not stop the switch of users.
				Utilities.DeleteFolder(folder);
			} catch (Exception) {
				// Not going to stop, it will be detected later.
			}

            try
            {
                Log.LogDebug0("re-creating drive folder");
                // A failed re-creation is swallowed as well. The check below only logs it, and
                // processing continues.
                folder.Create();
            }
            catch (Exception) {}

            if (!folder.Exists)
            {   // Strange indeed
                Log.LogError("Drive folder does not exist - " + folder.FullName);
            }

            // Make sure the local disk metadata repos are cleaned up:
            Log.LogDebug0("New user: flushing database...");
            // Clears the local metadata so nothing recorded for the previous LCID survives under
            // the new one.
            DomainDirector.ProviderManager.FlushDB();

            InfrastructureDirector.PersistenceManager.SetLcidAndRefreshToken(UserAuth.lcid, UserAuth.refresh_token);
            InfrastructureDirector.PersistenceManager.StoreCredentials();

            if (UserAuth.tenant_id == null)
			{
				pr.TenantId = "";
			}
			else
			{
				pr.TenantId = UserAuth.tenant_id;
			}
            Log.LogDebug0("AuthManager.FixMismatchedLCIDs: calling LogUserIn and returning LoginStates.Authenticated");

            // Fires OnUserLoggedIn only if no session is already active.
            InformUserLoggedIn();
            return LoginStates.Authenticated;
        }

        /// <summary>
        /// Are we clear to authenticate, or are we already in the middle of an authentication.
        /// Implemented with Locking because of threading issues.
        /// </summary>
        private bool ClearToAuthenticate()
        {
            // The first caller creates the event and gets true. Every later caller gets false
            // until the running thread sets the field back to null.
            Log.Logging.LogDebug0("Auth", "About to test for re-auth event.");
            
            lock (_lockReauthenticatingEvent)
            {
                // Triggered by being new, meaning no one else is authenticating.
                if (null == _eventReauthenticating)
                {
                    _eventReauthenticating = new ManualResetEvent(false);
                    Log.Logging.LogInformation("Auth", "Cleared to re-authenticate.");
                    return true;
                }
                // A new authentication sequence has started, but we just need to wait
                // for it to complete
                Log.Logging.LogDebug0("Auth", "Another thread is about to re-authenticate, or is re-authenticating..");
                
            }

            return false;
        }

        public bool Reauthenticate()
        {
            if (ClearToAuthenticate())
            {
                try
                {
                    Log.Logging.LogInformation("Auth", "Starting re-authentication...");
                    this._authenticationResult = false;
                    // Renews with the LCID, refresh token and tenant from the previous sign-in. On
                    // success the call replaces UserAuth with the new answer.
                    LoginStates state = Reauthenticate(UserAuth.lcid, UserAuth.refresh_token, UserAuth.tenant_id);
                    Log.Logging.LogDebug2("Auth", "Authentication result is: " + state.ToString());
                    if (state != LoginStates.Authenticated)
                    {
                        Log.Logging.LogError("Auth", "Unable to reauthenticate: Invoking the Login Dialog");
                        // Passes reauthenticating=true so UserLogin skips its stored-token attempt
                        // and goes straight to the dialog. If UserLogin has never run, the
                        // provider is null and the resulting exception reaches the catch below.
                        state = UserLogin(this._credentialsProvider, true);
                    }
                    else
                    {
                        // Make sure our vault has the correct cookies:
                        DomainDirector.ProviderManager.Vault.Cookie = this.Auth.Cookie;
                    }

                    if (state == LoginStates.Authenticated)
                    {
                        Log.Logging.LogInformation("Auth", "Reauthentication successful...");
                        // The logged-in event fires only if the session was inactive, while the
                        // reauthenticated event fires on every success.
                        InformUserLoggedIn();
                        InformUserReauthenticated();
                        this._authenticationResult = true;
                    }
                    else if (state == LoginStates.Cancelled)
                    {
                        Log.Logging.LogInformation("Auth", "Reauthentication cancelled...");
                        InformUserCancelledReauthentication();
                    }

                    // The result field is written before Set, so released waiters read the final
                    // value. Nulling the field afterwards lets the next call become the running
                    // thread.
                    _eventReauthenticating.Set();
                    _eventReauthenticating.Close();
                    _eventReauthenticating = null;
                    Log.Logging.LogInformation("Auth", "Reauthentication complete...");
                }
                catch (Exception)
                {
                    // Waiters are released and the event is cleared before rethrowing, so later
                    // calls are not blocked. The shared result stays false.
                    Log.Logging.LogDebug0("Auth", "Exception during re-authentication: clearing authenticating event");
                    _eventReauthenticating.Set();
                    _eventReauthenticating.Close();
                    _eventReauthenticating = null;
                    throw;
                }
            }
            else
            {
                Log.Logging.LogInformation("Auth", "Reauthentication already in progress; waiting for completion...");
                // The running thread sets, closes and clears the event when it is done, so an
                // event already cleared or closed here means the result is there.
                ManualResetEvent reauthenticating = _eventReauthenticating;
                try
                {
                    // Reads the field once into a local, because the running thread may set it to
                    // null at any moment. If the event is closed between the copy and WaitOne, the
                    // ObjectDisposedException is ignored.
                    if (null != reauthenticating) reauthenticating.WaitOne();
                }
                catch (ObjectDisposedException) { }
                Log.Logging.LogInformation("Auth", "Reauthentication done waiting for completion...");
            }
            
            // Both the running thread and the waiting threads return the same shared result.
            return this._authenticationResult;
        }

        /// <summary>
        /// Raises no events itself; callers do that. On success it stores the new LCID, the rotated
        /// refresh token and the tenant id. PartialContent falls into ConnectionProblem here.
        /// </summary>
        public LoginStates Reauthenticate(String lcid, String token, String tenantid)
        {
            try
            {
                Log.LogInformation(string.Format("Reauthenticating..."));
                CreateAuth();
                InfrastructureDirector.PersistenceManager.RetrieveCredentials();

                UserAuth = Auth.ReauthenticateUser(lcid, token, tenantid);
                if (null == UserAuth)
                {
                    // A null answer returns Unauthenticated with nothing stored.
                    return LoginStates.Unauthenticated;
                }
                InfrastructureDirector.PersistenceManager.SetLcidAndRefreshToken(UserAuth.lcid, UserAuth.refresh_token);
                InfrastructureDirector.PersistenceManager.StoreCredentials();

                RegistryProvider pr = new RegistryProvider();

                if (UserAuth.tenant_id == null)
                {
                    pr.TenantId = "";
                }
                else
                {
                    pr.TenantId = UserAuth.tenant_id;
                }
                Log.LogInformation(string.Format("Reauthentication succeeded."));


                return LoginStates.Authenticated;


            }
            catch (DVConnectionException dve)
            {

                if (dve.Code == DVConnectionException.ErrorCode.ProxyAuthRequired)
                {
                    return LoginStates.ProxyAuthRequired;
                }
                else
                {
                    return LoginStates.ConnectionProblem;
                }

            }
            catch (DVAuthenticationException)
            {
                return LoginStates.BadCredentials;
            }
            catch (DVSuspendedAccountException)
            {
                return LoginStates.Suspended;
            }
            catch (Exception caught)
            {
                Log.LogError("Exception in Reauthenticate():\n\n", caught);
                if (null != caught.InnerException)
                {
                    Log.LogError("Inner Exception:\n\n", caught.InnerException);
                }

                return LoginStates.ServerError;
            }
        }

		public bool SessionDelete() {
			bool result;
			try {
				// The session flag is cleared and OnUserLoggedOut is raised only when the server
				// confirms the deletion. The tokens are cleared and stored whenever this call
				// returns, whatever its result.
				result = Auth.SessionDelete(UserAuth.lcid, UserAuth.access_token);
				if (result) {
					_sessionActive = false;
                    Log.LogDebug0("User logged out DV Session INACTIVE.");
                    if (null != OnUserLoggedOut)
                    {
                        OnUserLoggedOut();
                    }
				}
                // Clear out any refresh and access tokens (for security):
                UserAuth.refresh_token = "";
                UserAuth.access_token = "";
                InfrastructureDirector.PersistenceManager.SetLcidAndRefreshToken(UserAuth.lcid, UserAuth.refresh_token);
                InfrastructureDirector.PersistenceManager.StoreCredentials();
			}catch (Exception ) {
				// If the server call throws, the tokens are left as they were and false is
				// returned.
				result = false;
			}
			return result;

		}

        public void OnAuthChange()
        {
            // The boolean result of the reauthentication is not used here.
            this.Reauthenticate();
        }

        public LoginStates UserLogin(ICredentialsProvider credentialsProvider, bool reauthenticating)
        {
            if (credentialsProvider == null) throw new ArgumentNullException("credentialsProvider");
            // Kept so the parameterless Reauthenticate can reopen the dialog later.
            _credentialsProvider = credentialsProvider;
            RegistryProvider registryProvider = new RegistryProvider();
            Log.LogInformation("Logging in...");

            LoginStates login_state = LoginStates.Unauthenticated;

            // The stored token is tried only when KeepSignedIn is set and this is not a
            // reauthentication. Any failure there falls through to the prompt below.
            if (registryProvider.KeepSignedIn && !reauthenticating)
            {
                //Login using the stored credential.
                string lcid = "";
                string token = "";

                // The credentials should have been ready at start up of the manager
                try
                {
                    InfrastructureDirector.PersistenceManager.GetLcidAndRefreshToken(ref lcid, ref token);
                }
                catch (global::Infrastructure.SubstrateModel.RegistryConfig.PersistenceEncryptionException e)
                {
                    Log.LogError(e);
                }

                string tenantid = registryProvider.TenantId;

                // Both the LCID and the token are needed. An empty tenant id is still passed on.
                if (!string.IsNullOrEmpty(lcid) && !string.IsNullOrEmpty(token))
                {
                    Log.LogDebug2("Authenticating using stored token");
                    login_state = Reauthenticate(lcid, token, tenantid);
                    if (login_state == LoginStates.Authenticated)
                    {
                        InformUserLoggedIn();
                        InfrastructureDirector.PersistenceManager.StoreCredentials();
                        return login_state;
                    }
                }

            }

            // Prompt for credentials

            string username = "";
            try
            {
                // Supplies the username shown in the dialog. An encryption error leaves it empty.
                InfrastructureDirector.PersistenceManager.GetUserName(ref username);
            }
            catch (global::Infrastructure.SubstrateModel.RegistryConfig.PersistenceEncryptionException e)
            {
                Log.LogError(e);
            }

			// Keeps calling GetCredentials until the provider reports cancelled or logged in, or
			// the application is exiting. In the exiting case login_state keeps its earlier value.
			while (true) {
                credentialsProvider.GetCredentials(username);       // Get credentials using the overriden provider.
				if (credentialsProvider.Cancelled) {
					login_state = LoginStates.Cancelled;
					break;
				} else if (credentialsProvider.IsLoggedIn) {
					login_state = LoginStates.Authenticated;
                    // Only the username is stored on this path, and no logged-in event is raised.
                    // The parameterless Reauthenticate raises it after a dialog success.
                    InfrastructureDirector.PersistenceManager.SetUserName(credentialsProvider.Username);
                    InfrastructureDirector.PersistenceManager.StoreCredentials();

					break;
				}
				if (Exec.IsExiting) break;
			}

			// login_state can still hold the stored-token result when the loop ended because the
			// application is exiting. So a BadCredentials answer to the stored token ends here in
			// InitializationException.
			if (LoginStates.BadCredentials == login_state) {
                Log.LogError("Failed to Authenticate");
                Log.LogFatal("Application terminated abnormally");
				throw new InitializationException("Failed to Authenticate");
			} else if (LoginStates.Cancelled == login_state) {
				Log.LogInformation("Login cancelled");
			}
            return login_state;
        }

        /// <summary>
        /// Repeated calls while the session is active do nothing, so OnUserLoggedIn fires once per
        /// session until SessionDelete clears the flag.
        /// </summary>
        private void InformUserLoggedIn()
        {
            // A "User Logged In" event means the DV Session has just become active...
            if (!_sessionActive)
            {
                Log.LogDebug0("User logged in DV Session ACTIVE.");
                _sessionActive = true;
                if (null != OnUserLoggedIn)
                {
                    OnUserLoggedIn();
                }
            }
        }

        /// <summary>
        /// Each of these helpers checks for subscribers first, because raising an event with no
        /// handlers would throw.
        /// </summary>
        private void InformUserReauthenticated()
        {
            if (null != this.OnUserReauthenticated)
            {
                this.OnUserReauthenticated();
            }
        }

        private void InformUserCancelledReauthentication()
        {
            if (null != this.OnUserCancelledReauthentication)
            {
                this.OnUserCancelledReauthentication();
            }
        }
    }

    #region On Demand Authentication Class
    /// <summary>
    /// Class to force RESTModel to use On Demand Authentication
    /// </summary>
    class Reauthenticate : IRequestAuthentication
    {
    #region IRequestAuthentication Members

        /// <summary>
        /// Ignores the exception it is given and returns the shared result. The call blocks while
        /// another thread's reauthentication is running.
        /// </summary>
        public bool RequestAuthentication(Exception ex)
        {
            return ApplicationDirector.AuthManager.Reauthenticate();
        }
    #endregion
    }
    #endregion

    #region Observer/Logger Class

    /// <summary>
    /// Writes each feature event's ToString to the debug log, except USBModemStateUpdateEvent,
    /// which is dropped. OnError logs only that it was called, not the error itself.
    /// </summary>
    class EventLogger : IObserver<IFeatureEvent> {
        #region IObserver<IFeatureEvent> Members

        public void OnCompleted() {
            Log.LogDebug0("EventLogger: OnCompleted called");
        }

        public void OnError(Exception error) {
            Log.LogDebug0("EventLogger: OnError called");
        }

        public void OnNext(IFeatureEvent t) {
			if (t is USBModemManager.USBModemStateUpdateEvent) {
                // Eat this event...
			} else {
				Log.LogDebug0(t.ToString());
			}
        }

        #endregion
    }
    #endregion
}

/*
 * Shows a modal sign-in dialog on the first calling thread and makes any caller arriving while it
 * is open wait on a shared event until it closes. The first caller keeps recreating the dialog
 * until the result is cancel, online sign-in, or a confirmed deletion of sync files. After each
 * pass it copies the user name and the cancel and sign-in flags into public properties. Reset and
 * the finalizer close the event, and Reset also disposes an open form.
 */
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    internal class UICredentialsProvider : ICredentialsProvider
    {
        /// <summary>
        /// Manual-reset, so the single Set from the dialog thread releases every caller waiting at
        /// once.
        /// </summary>
        private ManualResetEvent _eventDialogClosed = null;
        /// <summary>
        /// Non-null only while a dialog is live, and GetCredentials uses that to choose between
        /// showing the dialog and waiting.
        /// </summary>
        private LoginForm _login = null;

        /// <summary>
        /// Releases only the wait handle; the form is not touched here.
        /// </summary>
        ~UICredentialsProvider()
        {
            if (null != _eventDialogClosed)
            {
                _eventDialogClosed.Close();
                _eventDialogClosed = null;
            }
        }

        /// <summary>
        /// Clears the global form reference as well, so other code does not reach a disposed form.
        /// </summary>
        public void Reset()
        {
            if (null != _eventDialogClosed)
            {
                _eventDialogClosed.Close();
                _eventDialogClosed = null;
            }

            if (null != _login)
            {
                _login.Dispose();
                _login = null;
                Program.LoginFormInstance = null;
            }
        }

        /// <summary>
        /// Returns nothing; callers read the outcome from Cancelled, IsLoggedIn and Username
        /// afterwards.
        /// </summary>
        public void GetCredentials(string userName)
        {
            bool validate = false;
            Username = userName;
            
            //  Create the modal dialog on the current thread, and auto-reset in case another dialog was displayed
            //  while waiting for the lock.

            if (null == _login)
            {
                // Repeats for any other result, for example when the user declines the delete
                // confirmation, so a fresh dialog appears.
                while (false == validate)
                {
                    JalvaRia.Common.Log.LogDebug0("Creating new login dialog...");

                    if (null == _eventDialogClosed)
                    {
                        _eventDialogClosed = new ManualResetEvent(false);
                    }
                    else
                    {
                        // Reset clears a signal left from an earlier sign-in so new waiters block
                        // again.
                        _eventDialogClosed.Reset();
                    }

                    _login = new LoginForm(userName);
                    Program.LoginFormInstance = _login;
                    // Removed again before disposal; removal with a new delegate works because
                    // delegate equality compares target and method.
                    Program.SettingsFormInstance.OnSettingsChangedAtLogIn += new SettingsForm.SettingsChangedAtLogIn(_login.OnSettingsChangedAtLogin);

                    _login.ShowDialog();

                    if (LoginStates.FirstTimeLoginNewUserDeleteSyncFiles == _login.LoginResult)
                    {
                        InfrastructureDirector.ThreadingManager.SetCulture(
                            InfrastructureDirector.PersistenceManager.Registry.Culture);
                        
                        DeleteConfirmMessageBox messageBox = new DeleteConfirmMessageBox();
                        messageBox.ShowDialog();

                        if (true == messageBox.DeleteConfirm)
                        {
                            // The returned state replaces the dialog's result, so the later checks
                            // and properties reflect it.
                            _login.LoginResult = ApplicationDirector.AuthManager.FixMismatchedLCIDs();
                            validate = true;
                        }
                    }

                    if ((LoginStates.Canceled == _login.LoginResult) ||
                        (LoginStates.LoginOnline == _login.LoginResult))
                    {
                        validate = true;
                    }

                    Program.SettingsFormInstance.OnSettingsChangedAtLogIn -= new SettingsForm.SettingsChangedAtLogIn(_login.OnSettingsChangedAtLogin);
                    Username = _login.Username;
                    Cancelled = (LoginStates.Canceled == _login.LoginResult);
                    // Both flags stay false for any result other than cancel or online sign-in.
                    IsLoggedIn = (LoginStates.LoginOnline == _login.LoginResult);
                    _login.Dispose();
                    _login = null;
                    Program.LoginFormInstance = null;
                }

                if (null != _eventDialogClosed)
                {
                    // Wakes every caller blocked in the waiting branch.
                    _eventDialogClosed.Set();
                }
                else
                {
                    JalvaRia.Common.Log.LogError("_eventDialogClosed is NULL");
                }

                return;
            }
            else
            {
                JalvaRia.Common.Log.LogDebug0("Waiting for log-in completion...");
                
                // Invoke runs the delegate on the form's UI thread and blocks until it finishes.
                Program.LoginFormInstance.Invoke(new MethodInvoker(delegate
                {
                    //To fix the app minimise issue(if user clicks on settings link though window wont pop up)
                    Program.LoginFormInstance.BringToFront();
                }));

                // Waits without a timeout until the dialog thread signals.
                _eventDialogClosed.WaitOne();
            }
        }
      
        public bool Cancelled { get; set; }
        public bool IsLoggedIn { get; set; }
        public string Username { get; set; }
    }
}

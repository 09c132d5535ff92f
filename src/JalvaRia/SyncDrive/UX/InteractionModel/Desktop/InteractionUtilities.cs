/*
 * Opens web pages through the shell, builds the storage-upgrade address from sign-in and
 * configuration values, and runs a login dialog that repeats until it reaches an outcome.
 * OpenBrowser is the one place that hands a URL to the shell and logs failures, so
 * InvokeStorageUpgradeWebPage passes its URL there. The static _login field is set only while the
 * login loop runs, which keeps a second login dialog from opening. The two settings methods
 * forward to the settings form only when it exists.
 */
namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    using JalvaRia.Common;
    using JalvaRia.SyncDrive.Application.TaskModel;
    using JalvaRia.SyncDrive.Domain.DomainModel;
    using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
    using System;
    using System.Windows.Forms;
    using LocalisedStringTable = global::Infrastructure.SubstrateModel.LocalisedStringTable;

    public static class InteractionUtilities
    {
        #region Private Fields

        /// <summary>
        /// Holds the login dialog while InvokeLoginDialog's loop runs and is reset to null
        /// afterwards, so a non-null value means a login is already on screen.
        /// </summary>
        private static LoginForm _login;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        ///     Opens the given URL in a new browser window or tab.
        ///     The method hands the given URL to the shell
        ///     (ApplicationUtilities.OpenWithShell).
        /// </summary>
        /// <param name="url"></param>
        public static void OpenBrowser(string url)
        {
            Log.LogDebug0("Calling OpenBrowser" +
                (String.IsNullOrEmpty(url) ? " with URL = <NULL>" : ""));
            try
            {
                ApplicationUtilities.OpenWithShell(url);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Only this one error code is logged as a warning. Any other Win32Exception is
                // caught here with nothing logged, and other exceptions go to the general handler
                // below.
                if (e.ErrorCode == unchecked((int)0x80004005))
                {
                    Log.LogWarning(e.Message);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error with OpenBrowser", ex);
                Log.LogWarning(ex.Message);
            }
            Log.LogDebug0("Leaving OpenBrowser");
        }

        public static void InvokeStorageUpgradeWebPage(string isoCodeLanguage)
        {
            Log.LogDebug0("Entering InvokeStorageUpgradeWebPage");
            try
            {
                string userName = "";
                // An OpCo given on the command line takes precedence over the one in the registry
                // configuration.
                string opCoCode = (ApplicationDirector.CommandLineManager.OpCo != null) ? ApplicationDirector.CommandLineManager.OpCo : InfrastructureDirector.PersistenceManager.Registry.SNCConfigOpCo;
                InfrastructureDirector.PersistenceManager.GetUserName(ref userName);
                // The configured upgrade URL is a format string with the placeholders {0} lcid,
                // {1} OpCo code, {2} stored user name, {3} isoCodeLanguage and {4} access token. A
                // template with fewer placeholders ignores the extra values, and one with more
                // makes Format throw, which the catch below logs.
                string storageUpgradeEasyURL = String.Format(InfrastructureDirector.PersistenceManager.Configuration.GetUpgradeURL(),
                    ApplicationDirector.AuthManager.UserAuth.lcid,
                    opCoCode,
                    userName,
                    isoCodeLanguage,
                    ApplicationDirector.AuthManager.UserAuth.access_token);

                Log.LogDebug0("About to call InteractionUtilities.OpenBrowser");
                OpenBrowser(storageUpgradeEasyURL);
            }
            catch (Exception ex)
            {
                Log.LogError("Error in InvokeStorageUpgradeWebPage", ex);
            }
            Log.LogDebug0("Leaving InvokeStorageUpgradeWebPage");
        }

        public static void InvokeLoginDialog()
        {
            Log.LogDebug0("Entering InvokeLoginDialog");
            // A nested call made while the dialog is open finds _login set and returns without
            // showing a second dialog.
            if (_login == null)
            {
                string userName = "";
                try
                {
                    // If decryption fails, the error is logged and the dialog opens with whatever
                    // userName then holds, starting from an empty string.
                    InfrastructureDirector.PersistenceManager.GetUserName(ref userName);
                }
                catch (global::Infrastructure.SubstrateModel.RegistryConfig.PersistenceEncryptionException e)
                {
                    Log.LogError(e);
                }

                // The loop repeats until the user cancels, the login succeeds or the program is
                // exiting. Each retry pre-fills the name the user last typed, and every showing,
                // the first included, carries the authentication-failed status text.
                for (; ; )
                {
                    _login = new LoginForm(userName);
                    _login.setStatusText(LocalisedStringTable.AuthenticationFailed);
                    _login.ShowDialog();
                    if (_login.Cancelled)
                        break;
                    if (_login.IsLoggedIn)
                    {
                        // After a successful login the vault gets the new auth cookie, and the
                        // user name and credentials are saved before the loop ends.
                        DomainDirector.ProviderManager.Vault.Cookie = global::JalvaRia.SyncDrive.Application.TaskModel.ApplicationDirector.AuthManager.Auth.Cookie;
                        InfrastructureDirector.PersistenceManager.SetUserName(_login.Username);
                        InfrastructureDirector.PersistenceManager.StoreCredentials();
                        break;
                    }
                    if (Exec.IsExiting)
                        break;
                    userName = _login.Username;
                }
                _login = null;
            }
        }

        public static void InvokeMobileSettings()
        {
            // When no settings form exists, these calls do nothing.
            if (Program.SettingsFormInstance != null)
            {
                Program.SettingsFormInstance.ShowMobileSettings();
            }
        }

        public static void InvokeMusicSettings()
        {
            if (Program.SettingsFormInstance != null)
            {
                Program.SettingsFormInstance.ShowMusicSettings();
            }
        }

        #endregion Public Methods
    }
}

using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.UX.InteractionModel.Desktop;
using Microsoft.Win32;
using Xunit;

namespace SyncDrive.Tests
{
    [Collection("Program")]
    public class SignInTests
    {
        private readonly ProgramFixture _program;

        public SignInTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void SignInAnswersAsTheServiceDecides()
        {
            Assert.Equal(LoginStates.BadCredentials, ApplicationDirector.AuthManager.Authenticate("alice", "wrong"));
            Assert.Equal(LoginStates.BadCredentials, ApplicationDirector.AuthManager.Authenticate("", "secret"));
            Assert.Equal(LoginStates.Authenticated, ApplicationDirector.AuthManager.Authenticate("alice", "secret"));
        }

        [Fact]
        public void TheRefreshTokenSignsInAgain()
        {
            UserAuth auth = ApplicationDirector.AuthManager.UserAuth;
            Assert.Equal(LoginStates.Authenticated, ApplicationDirector.AuthManager.Reauthenticate(auth.lcid, auth.refresh_token, auth.tenant_id));
        }

        [Fact]
        public void ARejectedVaultCallReauthenticates()
        {
            var vault = DomainDirector.ProviderManager.Vault;
            vault.Cookie = "NWB=expired; Path=/";
            try
            {
                vault.GetUsage(ApplicationDirector.AuthManager.UserAuth.lcid, false);
            }
            catch (System.Exception)
            {
            }
            Assert.NotEqual("NWB=expired; Path=/", vault.Cookie);
            Assert.NotNull(vault.GetUsage(ApplicationDirector.AuthManager.UserAuth.lcid, false));
        }

        [Fact]
        public void CancellingReauthenticationEndsTheProgram()
        {
            // The program's UI thread with its tray form and message loop (the form as the loop's
            // main form, which lets Mono end a loop on a thread other than its first UI thread),
            // and Program's subscriptions (strings loaded as Program.Main loads them).
            SettingsForm tray = Tray.Form;
            SettingsForm form = null;
            Thread ui = new Thread(() => { form = Program.SettingsFormInstance = new SettingsForm(); Application.Run(new ApplicationContext(form)); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ProgramFixture.WaitFor(() => form != null));
            PropertyInfo uiContext = typeof(Program).GetProperty("UIContext", BindingFlags.NonPublic | BindingFlags.Static);
            uiContext.SetValue(null, new FormContext(form));
            typeof(Program).GetMethod("SubscribeToExec", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            AuthManager auth = ApplicationDirector.AuthManager;
            try
            {
                // The refresh is refused and the login dialog is cancelled.
                auth.UserLogin(new ProgramFixture.Credentials("", ""), true);
                auth.UserAuth.refresh_token = "refused";
                Assert.False(auth.Reauthenticate());
                Assert.True(ui.Join(10000), "the program did not end");
            }
            finally
            {
                if (ui.IsAlive)
                    form.Invoke(new MethodInvoker(Application.ExitThread));
                typeof(Program).GetMethod("UnsubscribeFromExec", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                uiContext.SetValue(null, null);
                Program.SettingsFormInstance = tray;
                DomainDirector.WatchedFoldersCollection.IsExiting = false;
                Assert.Equal(LoginStates.Authenticated, auth.UserLogin(new ProgramFixture.Credentials("alice", "secret"), true));
                DomainDirector.ProviderManager.Vault.Cookie = auth.Auth.Cookie;
            }
        }

        /// <summary>
        /// The UI thread's context. Mono's WinForms context sends to the first thread of the
        /// process that made a control, so here the form's own Invoke stands for it.
        /// </summary>
        private class FormContext : SynchronizationContext
        {
            private readonly Control _form;

            public FormContext(Control form)
            {
                _form = form;
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                _form.Invoke(d, state);
            }
        }

        [Fact]
        public void APlainTextLcidFromAnEarlierVersionIsKeptForTheSignIn()
        {
            // Another account's LCID, as an earlier version stored it.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + RegistryProvider.SyncDriveRootKey, "LcidString", "earlier-account");
            AuthManager auth = ApplicationDirector.AuthManager;
            try
            {
                Assert.Equal(LoginStates.MismatchedLCIDs, auth.Authenticate("alice", "secret"));
            }
            finally
            {
                InfrastructureDirector.PersistenceManager.SetLcidAndRefreshToken(auth.UserAuth.lcid, auth.UserAuth.refresh_token);
                InfrastructureDirector.PersistenceManager.StoreCredentials();
            }
        }

        [Fact]
        public void SignOutEndsTheSessionAndTurnsCommsOff()
        {
            Assert.True(ApplicationDirector.AuthManager.SessionDelete());
            Assert.False(DomainDirector.NetworkAccessManager.IsCommsEnabled);

            Assert.Equal(LoginStates.Authenticated, ApplicationDirector.AuthManager.Authenticate("alice", "secret"));
            DomainDirector.ProviderManager.Vault.Cookie = ApplicationDirector.AuthManager.Auth.Cookie;
            Assert.True(DomainDirector.NetworkAccessManager.IsCommsEnabled);
        }
    }
}

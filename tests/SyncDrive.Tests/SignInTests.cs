using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging;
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
        public void TheSessionCookieIsNotWrittenToTheLog()
        {
            var vault = DomainDirector.ProviderManager.Vault;
            string cookie = vault.Cookie;
            vault.Cookie = "NWB=c0ffee; Path=/";
            Assert.Equal("NWB=c0ffee; Path=/", vault.Cookie);
            vault.Cookie = cookie;
            using (StreamReader log = new StreamReader(new FileStream(PathManager.GetLogPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.DoesNotContain("c0ffee", log.ReadToEnd());
        }

        [Fact]
        public void ACallerThatFindsAReauthenticationRunningGetsItsResult()
        {
            AuthManager auth = ApplicationDirector.AuthManager;
            ILogging log = Log.Logging;
            ManualResetEvent waiting = new ManualResetEvent(false);
            ManualResetEvent done = new ManualResetEvent(false);
            bool result = false;
            Exception failed = null;
            Thread second = new Thread(() => { try { result = auth.Reauthenticate(); } catch (Exception e) { failed = e; } });
            // The second caller comes while the first runs, and goes on to wait once it has ended.
            HookedLogging hooked = new HookedLogging(Path.Combine(TestEnvironment.Root, "reauthentication.log"));
            hooked.Hook = text =>
            {
                if (text.StartsWith("Starting re-authentication")) { second.Start(); waiting.WaitOne(); }
                if (text.StartsWith("Reauthentication already in progress")) { waiting.Set(); done.WaitOne(); }
            };
            Log.Logging = hooked;
            try
            {
                Assert.True(auth.Reauthenticate());
            }
            finally
            {
                done.Set();
                second.Join();
                Log.Logging = log;
                hooked.Dispose();
            }
            Assert.Null(failed);
            Assert.True(result);
        }

        /// <summary>
        /// The program's logging with a hook that runs before each information line.
        /// </summary>
        private class HookedLogging : DefaultLogging, ILogging
        {
            public Action<string> Hook;

            public HookedLogging(string path) : base(path)
            {
            }

            public new void LogInformation(string component, string sText)
            {
                Hook(sText);
                base.LogInformation(component, sText);
            }
        }

        [Fact]
        public void ASessionCookieWithoutAttributesSignsVaultCalls()
        {
            var vault = DomainDirector.ProviderManager.Vault;
            string cookie = vault.Cookie;
            string bare = cookie.Split(';')[0];
            vault.Cookie = bare;
            try
            {
                Assert.NotNull(vault.GetUsage(ApplicationDirector.AuthManager.UserAuth.lcid, false));
                Assert.Equal(bare, vault.Cookie);
            }
            finally
            {
                vault.Cookie = cookie;
            }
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

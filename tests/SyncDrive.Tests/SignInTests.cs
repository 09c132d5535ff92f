using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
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

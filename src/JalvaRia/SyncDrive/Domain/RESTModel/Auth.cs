/*
 * Client for the authentication service: Open builds one WCF web channel from the configured URI,
 * and AuthenticateUser, ReauthenticateUser and SessionDelete each wrap a request object around it.
 * Each call opens an OperationContextScope so that the headers set by SetAuthRequestHeaders and
 * the status read by the request apply to that one call. Each then runs the request through
 * RequestFallbackHandler, checks Succeeded and stores the returned cookie. Known DV exceptions and
 * "Internal Server Error" pass through, and other exceptions become DVAuthenticationException.
 * Close drops the factory so that a later Open rebuilds it.
 */
using System;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;


namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    public class Auth
    {
        /// <summary>
        /// Created by Open and passed by reference to every request object; null until Open has
        /// created a channel.
        /// </summary>
        private IAuth _authChannel = null;
        private Uri _uri;
        private string _baseUrl = null;
        /// <summary>
        /// Replaced after every call by the request's Cookie, which is null when the reply had no
        /// Set-Cookie header or the call failed.
        /// </summary>
        private string _cookie = "";

        private IConfiguration _configuration;
        /// <summary>
        /// Built from the configured fallback settings and initialised in the constructor, before
        /// Open runs.
        /// </summary>
        private global::Infrastructure.RESTModel.DV.RequestFallbackHandler _fallbackHandler = null;

        private WebChannelFactory<IAuth> _factory;
        private IWireStatistics _wireStatistics;

        public string Cookie
        {
            get
            {
                return _cookie;
            }
            set
            {
                _cookie = value;
            }
        }

        // Constructor
        public Auth(IConfiguration configuration, IWireStatistics statistics)
        {
            _wireStatistics = statistics;
            _configuration = configuration;
            // Open runs last and throws DVConnectionException if setup fails, so a failed
            // connection makes construction itself throw.
            _fallbackHandler = new global::Infrastructure.RESTModel.DV.RequestFallbackHandler(_configuration.GetFallbackSettings());
            _fallbackHandler.Initialise();
            Open();
        }

        // Destructor
        ~Auth()
        {
            // Runs on the finalizer thread; it disposes the channel through IDisposable and then
            // the fallback handler, each only if it was created.
            if (_authChannel != null)
            {
                ((IDisposable)_authChannel).Dispose();
            }
            if (_fallbackHandler != null)
            {
                _fallbackHandler.Dispose();
            }
        }

        // This sets up a connection to the Auth module
        public void Open()
        {
            // A non-null factory makes Open a no-op; Close resets it to null so that a later Open
            // builds a fresh factory and channel.
            if (_factory == null)
            {
                try
                {
                    Log.LogInformation("Opening connection to Authentication server on \"" + _configuration.GetAuthUri() + "\"");

                    WebHttpBinding binding = null;
                    if (_configuration.GetAuthUri().ToLower().StartsWith("https:"))
                    {
                        binding = new WebHttpBinding(WebHttpSecurityMode.Transport);
                    }
                    else
                    {
                        binding = new WebHttpBinding();
                    }

                    // 104857600 bytes is 100 × 1024 × 1024, so replies up to 100 MiB are accepted.
                    binding.MaxReceivedMessageSize = 104857600;
                    // The four-argument TimeSpan is days, hours, minutes, seconds, so GetTimeout
                    // is read as seconds: a value of 30 gives 30-second open and send timeouts,
                    // while receive is fixed at ten minutes.
                    binding.OpenTimeout = new TimeSpan(0, 0, 0, _configuration.GetTimeout());
                    binding.SendTimeout = new TimeSpan(0, 0, 0, _configuration.GetTimeout());
                    binding.ReceiveTimeout = new TimeSpan(0, 10, 0);
                    binding.AllowCookies = true;

                    IOHelper.ConfigureProxy(ref binding);

                    _uri = new Uri(_configuration.GetAuthUri());

                    _factory = new WebChannelFactory<IAuth>(binding, _uri);
                    _authChannel = _factory.CreateChannel();
                    if (_authChannel != null)
                    {
                        _baseUrl = _configuration.GetAuthUri();
                        Log.LogInformation("Connection to Authentication server was established");
                    }
                    else
                    {
                        Log.LogError("Connection to Authentication server could not be established");
                    }

                }
                catch (Exception e)
                {
                    // Any setup failure, such as a malformed URI, is logged and rethrown as
                    // DVConnectionException with ServerUnreachable, keeping the original as the
                    // inner exception.
                    Log.LogError("Authentication server is unreachable: " + e.Message);
                    throw new DVConnectionException(DVConnectionException.ErrorCode.ServerUnreachable, "Authentication server is unreachable: " + e.Message, e);
                }
            }
        }

        // This closes the connection to the Auth module
        public void Close()
        {
            // Abort ends the factory at once instead of closing it gracefully; the finally block
            // nulls _factory whether or not Abort throws, so Open can rebuild afterwards.
            if (_factory != null)
            {
                try
                {
                    //try to close web channel
                    _factory.Abort();
                }
                catch (Exception ce)
                {//taking into account non-closed connections and aborting them
                    Log.LogDebug0("Auth.Close, CommunicationException caught when closing : " + ce.Message);
                }
                finally // In case of a non-closed connection, we force the object destruction but this is not perfect
                {
                    Log.LogDebug0("Auth.Close, previous close attempts failed, aborting the channel");
                    _factory = null;
                }
            }
        }

        // This authenticates a user to the Auth module
        public UserAuth AuthenticateUser(string username, string password)
        {
            try
            {
                Log.LogDebug0("AuthenticateUser");
                // Both values are URL-encoded because AuthRequest inserts them verbatim into a
                // form body; without this, a password containing & or = would split the fields.
                string encodedUsername = Utilities.URLEncode(username);
                string encodedPassword = Utilities.URLEncode(password);
                global::Infrastructure.RESTModel.DV.BaseRequest req = new global::Infrastructure.RESTModel.DV.AuthRequest(encodedUsername, encodedPassword, ref _configuration, ref _authChannel);

                // The scope makes WebOperationContext.Current and OperationContext.Current refer
                // to this channel's call, which the headers and the request's status check rely
                // on; headers must be set inside it, before Execute.
                using (var scope = new OperationContextScope(_authChannel as IContextChannel))
                {
                    SetAuthRequestHeaders(System.ServiceModel.Web.WebOperationContext.Current);
                    global::Infrastructure.RESTModel.DV.RequestFallbackHandler.Execute(ref req);
                    if (!(req.Succeeded))
                    {
                        // If HandleWebErrorStatus returns instead of throwing, the code below
                        // still runs and Auth is null, so null is returned.
                        IOHelper.HandleWebErrorStatus(req.StatusCode, null, "AuthenticateUser", null, req.Errors);
                    }
                }
                // The cookie is read after the scope is disposed; after a failed call it is null.
                _cookie = req.Cookie;
                return (req as global::Infrastructure.RESTModel.DV.AuthRequest).Auth;
            }
            catch (Exception ex)
            {
                // A WebException inside the wrapper is first passed to HandleWebException with the
                // plain, unencoded username.
                if (ex.InnerException is System.Net.WebException)
                {
                    IOHelper.HandleWebException(ex.InnerException as System.Net.WebException, "AuthenticateUser", username, null, null, null);
                }

                // Known DV exceptions, including any raised by the handlers above, are rethrown; a
                // message of exactly "Internal Server Error" is rethrown as is, and anything else
                // is logged and wrapped in DVAuthenticationException.
                if (ex is DVConnectionException || ex is DVSuspendedAccountException || ex is DVResourceNotFoundException || ex is DVAllRetryAttemptsFailedException)
                {
                    throw ex;
                }
                else if (ex.Message == "Internal Server Error")
                {
                    throw;
                }
                else
                {
                    Log.LogError("AuthenticateUser Exception: " + ex.Message);
                    throw new DVAuthenticationException("AuthenticateUser Exception: " + ex.Message, ex);
                }
            }
        }

        public UserAuth ReauthenticateUser(string lcid, string refreshToken, string tenantid)
        {
            try
            {
                Log.LogDebug0("ReAuthenticateUser");
                // No URL encoding is done here before the values are handed on, unlike in
                // AuthenticateUser.
                global::Infrastructure.RESTModel.DV.BaseRequest req = new global::Infrastructure.RESTModel.DV.ReAuthRequest(lcid, refreshToken, tenantid, ref _authChannel);

                using (var scope = new OperationContextScope(_authChannel as IContextChannel))
                {
                    SetAuthRequestHeaders(System.ServiceModel.Web.WebOperationContext.Current);
                  global::Infrastructure.RESTModel.DV.RequestFallbackHandler.Execute(ref req);
                    if (!(req.Succeeded))
                    {
                        IOHelper.HandleWebErrorStatus(req.StatusCode, null, "ReauthenticateUser", null, req.Errors);
                    }
                }
                _cookie = req.Cookie;
                // Same flow as AuthenticateUser: a failed status whose handler returns normally
                // yields null here.
                return (req as global::Infrastructure.RESTModel.DV.ReAuthRequest).Auth;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null && ex.InnerException is System.Net.WebException)
                {
                    IOHelper.HandleWebException(ex.InnerException as System.Net.WebException, "ReauthenticateUser", refreshToken, null, null, null);
                }

                if (ex is DVConnectionException || ex is DVSuspendedAccountException || ex is DVResourceNotFoundException || ex is DVAllRetryAttemptsFailedException)
                {
                    throw ex;
                }
                else if (ex.Message == "Internal Server Error")
                {
                    throw;
                }
                else
                {
                    Log.LogError("ReauthenticateUser Exception: " + ex.Message);
                    throw new DVAuthenticationException("ReauthenticateUser Exception: " + ex.Message, ex);
                }
            }
        }

        public bool SessionDelete(string lcid, string accessToken)
        {
            try
            {
                Log.LogDebug0("SessionDelete");
                global::Infrastructure.RESTModel.DV.BaseRequest req = new global::Infrastructure.RESTModel.DV.SessionDeleteRequest(lcid, accessToken, ref _authChannel);

                using (var scope = new OperationContextScope(_authChannel as IContextChannel))
                {
                    SetAuthRequestHeaders(System.ServiceModel.Web.WebOperationContext.Current);
                    global::Infrastructure.RESTModel.DV.RequestFallbackHandler.Execute(ref req);
                    if (!(req.Succeeded))
                    {
                        IOHelper.HandleWebErrorStatus(req.StatusCode, null, "SessionDelete", null, req.Errors);
                    }
                }
                _cookie = req.Cookie;
                // The method only returns true or throws, so a false result does not occur.
                return true;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null && ex.InnerException is System.Net.WebException)
                {
                    IOHelper.HandleWebException(ex.InnerException as System.Net.WebException, "ReauthenticateUser", null, null, null, null);
                }

                if (ex is DVConnectionException || ex is DVSuspendedAccountException || ex is DVResourceNotFoundException || ex is DVAllRetryAttemptsFailedException)
                {
                    throw ex;
                }
                else if (ex.Message == "Internal Server Error")
                {
                    throw;
                }
                else
                {
                    Log.LogError("SessionDelete Exception: " + ex.Message);
                    throw new DVAuthenticationException("SessionDelete Exception: " + ex.Message, ex);
                }
            }
        }

        //Unique field for each device.
        private string GetApplicationIdentifier()
        {
            string applicationIdentifier = "vcloud.";
            RegistryProvider reg = new RegistryProvider();
            string GUID = reg.ApplicationGUID;
            // A missing or empty stored GUID is replaced by a new one written back through
            // RegistryProvider, so later reads can return it; the result looks like vcloud.
            // followed by that GUID.
            if (string.IsNullOrEmpty(GUID))
            {
                GUID = Guid.NewGuid().ToString();
                reg.ApplicationGUID = GUID;
            }

            //concat GUID to applicationIdentifier
            applicationIdentifier += GUID;
            return applicationIdentifier;
        }

        // Sets request headers
        private void SetAuthRequestHeaders(WebOperationContext context)
        {
            // Called once per request inside a fresh OperationContextScope, so Headers.Add does
            // not pile up duplicates across calls.
            context.OutgoingRequest.UserAgent = _configuration.GetUserAgent();
            context.OutgoingRequest.Headers.Add("X-Client-Platform", _configuration.GetClientPlatform());
            context.OutgoingRequest.Headers.Add("X-Client-Identifier", _configuration.GetClientIdentifier());
            context.OutgoingRequest.Headers.Add("X-Scope-Service", _configuration.GetScopeService());
            context.OutgoingRequest.Headers.Add("x-application-identifier", GetApplicationIdentifier());
            // Form encoding matches the body AuthRequest builds, and the JSON Accept matches the
            // DataContractJsonSerializer it uses for the reply.
            context.OutgoingRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF8";
            context.OutgoingRequest.Accept = "application/json";
        }
    }
}

/*
 * Client for playlist calls to a remote vault extension service over WCF REST. The constructor
 * stores configuration and the cookie, then calls Open, which builds one streamed channel factory
 * and one channel that every call reuses. Each public call opens an OperationContextScope on that
 * channel, stamps client headers and the cookie-derived Authorization header onto the outgoing
 * request, sends raw XML streams, and deserializes the XML reply with XmlSerializer. Failures go
 * to IOHelper.HandleException together with the OnAuthChange event, and null is returned if that
 * handler returns.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using System.Xml.Linq;

namespace Infrastructure.RESTModel.DV
{
    public class VaultExtensions : IVaultExtensionsProvider
    {
        #region Private fields
        private Uri _uri;
        private IConfiguration _configuration;
        /// <summary>
        /// Read on every request, so a value assigned through Cookie applies from the next call on.
        /// </summary>
        private string _cookie = "";
        private IVaultExtensions _vaultChannel = null;
        private string _baseUrl = null;
        /// <summary>
        /// Once set, Open does nothing on later calls.
        /// </summary>
        WebChannelFactory<IVaultExtensions> _factory;
        #endregion

        private IWireStatistics _statistics;

        IRequestAuthentication _requestAuthentication;

        ILogging Logging;

        /// <summary>
        /// Open runs here, so a DVConnectionException for an unreachable or misconfigured endpoint
        /// surfaces from the constructor.
        /// </summary>
        public VaultExtensions(IConfiguration configuration, string cookie, IRequestAuthentication requestAuthentication,
            ILogging logging, IWireStatistics statistics)
        {
            Logging = logging;
            _configuration = configuration;
            _cookie = cookie;
            _requestAuthentication = requestAuthentication;
            _statistics = statistics;
            Open();
        }

        /// <summary>
        /// Adds headers only when the cookie starts with "NWB="; any other value, including an
        /// empty string, adds neither header, and only null logs a warning. Example:
        /// "NWB=abc;path=/" has ';' at 7, so Substring(4, 3) gives "abc", Authorization becomes NWB
        /// token="abc"; authVersion="1.0", and Cookie carries the whole string.
        /// </summary>
        internal void SetCookie(WebOperationContext context)
        {
            if (_cookie != null)
            {
                string cookie = _cookie;
                int index = cookie.IndexOf("NWB=");
                if (index == 0)
                {
                    StringBuilder auth = new StringBuilder();
                    int scIndex = _cookie.IndexOf(";");
                    // Without a ';' the token runs to the end: "NWB=abc" has length 7 and still
                    // yields "abc".
                    if (scIndex < 0)
                    {
                        scIndex = cookie.Length;
                    }
                    auth.Append("NWB token=\"");
                    auth.Append(cookie.Substring(4, scIndex - 4));
                    auth.Append("\"; authVersion=\"1.0\"");

                    context.OutgoingRequest.Headers.Set(HttpRequestHeader.Authorization, auth.ToString());
                    context.OutgoingRequest.Headers.Set(HttpRequestHeader.Cookie, _cookie);
                }
            }
            else
            {
                Log.LogWarning("Empty cookie detected");
            }
        }

        /// <summary>
        /// Same token extraction as SetCookie but sets only Authorization; because Headers.Set
        /// replaces, running it after SetCookie writes the same value again.
        /// </summary>
        internal void SetAuthorizationHeader(WebOperationContext context)
        {
            if (_cookie != null)
            {
                string cookie = _cookie;
                int index = cookie.IndexOf("NWB=");
                if (index == 0)
                {
                    StringBuilder auth = new StringBuilder();
                    int scIndex = _cookie.IndexOf(";");
                    if (scIndex < 0)
                    {
                        scIndex = cookie.Length;
                    }
                    auth.Append("NWB token=\"");
                    auth.Append(cookie.Substring(4, scIndex - 4));
                    auth.Append("\"; authVersion=\"1.0\"");

                    context.OutgoingRequest.Headers.Set(HttpRequestHeader.Authorization, auth.ToString());
                }
            }
        }

        /// <summary>
        /// Writes to WebOperationContext.Current, so it only reaches a request when called inside
        /// an active OperationContextScope before the channel call.
        /// </summary>
        private void SetVaultRequestHeaders(WebOperationContext context)
        {
            context.OutgoingRequest.UserAgent = _configuration.GetUserAgent();
            context.OutgoingRequest.Headers.Set("X-Client-Platform", _configuration.GetClientPlatform());
            context.OutgoingRequest.Headers.Set("X-Client-Identifier", _configuration.GetClientIdentifier());
            context.OutgoingRequest.Headers.Set("X-Scope-Service", _configuration.GetScopeService());
            context.OutgoingRequest.Headers.Set("X-Service-Identifier", _configuration.GetScopeService());
            context.OutgoingRequest.ContentType = "application/vnd.jalvaria.dv-1.5+xml";
            context.OutgoingRequest.Accept = "application/vnd.jalvaria.dv-1.5+xml";
            SetCookie(context);
            SetAuthorizationHeader(context);
        }

        /// <summary>
        /// Adds If-Modified-Since as the UTC time in the round-trip "o" pattern, ending in Z, then
        /// applies the shared headers.
        /// </summary>
        private void SetVaultRequestHeaders(WebOperationContext context, DateTime modifiedSince)
        {
            context.OutgoingRequest.IfModifiedSince = modifiedSince.ToUniversalTime().ToString("o");

            SetVaultRequestHeaders(context);
        }

        /// <summary>
        /// The scheme check lower-cases the extension URI, so "HTTPS:" also gets transport
        /// security.
        /// </summary>
        public void Open()
        {
            WebHttpBinding binding;
            if (_factory == null)
            {
                try
                {
                    Logging.LogInformation("VaultWCF", "Vault.Open: opening connection to Vault extension server on: \"" +
                        _configuration.GetVaultUri() + "\"");

                    binding = null;
                    // Create a WCF REST channel factory
                    if (_configuration.GetVaultExtensionUri().ToLower().StartsWith("https:"))
                    {
                        binding = new WebHttpBinding(WebHttpSecurityMode.Transport);
                    }
                    else
                    {
                        binding = new WebHttpBinding();
                    }
                    // Streamed transfer lets request and reply bodies flow as Stream objects
                    // without buffering whole messages.
                    binding.TransferMode = TransferMode.Streamed;
                    binding.MaxReceivedMessageSize = 1610612736;       // 1.5GB, to handle max in-app purchase video size
                    // GetTimeout is read as seconds: a value of 30 gives 30 seconds for opening
                    // and sending, while receiving is fixed at 10 minutes.
                    binding.OpenTimeout = new TimeSpan(0, 0, 0, _configuration.GetTimeout());
                    binding.SendTimeout = new TimeSpan(0, 0, 0, _configuration.GetTimeout());
                    binding.ReceiveTimeout = new TimeSpan(0, 10, 0);
                    // The binding keeps no cookie container, so the Cookie header that SetCookie
                    // sets on each request is what goes out.
                    binding.AllowCookies = false;
                    // Passed by ref, so the helper can adjust or replace the binding before the
                    // factory uses it.
                    IOHelper.ConfigureProxy(ref binding);
                    _uri = new Uri(_configuration.GetVaultExtensionUri());

                    _factory = new WebChannelFactory<IVaultExtensions>(binding, _uri);

                    _vaultChannel = _factory.CreateChannel();
                    if (_vaultChannel != null)
                    {
                        _baseUrl = _configuration.GetVaultExtensionUri();
                        Logging.LogInformation("VaultWCF", "Connection to Vault extension server was established");
                    }
                    else
                    {
                        Logging.LogError("VaultWCF", "Connection to Vault extension server could not be established");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, from URI parsing to channel creation, is logged and rethrown as
                    // DVConnectionException with ServerUnreachable, keeping the original as the
                    // inner exception.
                    Logging.LogError("VaultWCF", "Vault extension server is unreachable: " + ex.Message);
                    throw new DVConnectionException(DVConnectionException.ErrorCode.ServerUnreachable,
                        "Vault server is unreachable: " + ex.Message, ex);
                }
            }
        }

        public string Cookie
        {
            set
            {
                _cookie = value;
            }
            get { return _cookie; }
        }

        /// <summary>
        /// Builds a playlistDefinition document with name and type elements and an "a" prefix
        /// declared for a second namespace, and returns it in a MemoryStream for the caller to
        /// send.
        /// </summary>
        internal Stream BuildPlaylistBody(string playlistName, string type, string email, string msisdn)
        {
            XNamespace xn = "http://playlist.dv.jalvaria.com/ns/1.0";
            XNamespace xn2 = "http://alternate.jalvaria.com/ns/1.0";

            XDocument xDocument = new XDocument(
            new XElement(xn + "playlistDefinition",
                new XAttribute(XNamespace.Xmlns + "a", xn2),
                new XElement(xn + "name", playlistName),
                new XElement(xn + "type", type)
            ));
            MemoryStream stream = new MemoryStream();

            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Encoding = Encoding.UTF8;
            xws.ConformanceLevel = ConformanceLevel.Document;
            xws.Indent = true;

            XmlWriterSettings settings = new XmlWriterSettings();

            // XmlWriterSettings defaults CloseOutput to false, so disposing the writer leaves the
            // MemoryStream open to be returned.
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                xDocument.Save(writer);
                writer.Flush();

                // Skip the UTF-8 byte order mark
                stream.Seek(3, SeekOrigin.Begin);
            }

            return stream;
        }

        #region IVault Members
        public VaultExtensionPlaylist CreatePlaylist(string userUid, string playlistName, string type, string email,
            string msisdn)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "CreatePlaylist named " + playlistName);

                // The scope binds WebOperationContext.Current to this channel, which is why
                // headers are set inside it and before the channel call.
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);

                    // Build the playlist body
                    Stream playlistBody = BuildPlaylistBody(playlistName, type, email, msisdn);

                    // Deserialize
                    XmlSerializer ser = new XmlSerializer(typeof(VaultExtensionPlaylist));

                    // Send the body
                    using (Stream responseStream = _vaultChannel.CreatePlaylist(userUid, playlistBody))
                    {
                        // The reply stream is disposed after deserializing; a reply that does not
                        // match VaultExtensionPlaylist makes Deserialize throw, which lands in the
                        // catch below.
                        return (VaultExtensionPlaylist)ser.Deserialize(responseStream);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // OnAuthChange is passed as its current delegate, null when nothing subscribed; if
                // HandleException returns instead of throwing, execution falls through to return
                // null.
                IOHelper.HandleException(ex, "CreatePlaylist", userUid, null, null, OnAuthChange);
            }
            return null;
        }

        public VaultExtensionPlaylists GetPlaylists(string userUid)
        {
            try
            {
                Logging.LogDebug2("VaultWCF", "GetPlaylists");

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    // Same scope and header sequence as CreatePlaylist, but a GET with no request
                    // body.
                    Stream response = _vaultChannel.GetPlaylists(userUid);

                    // Deserialize
                    XmlSerializer ser = new XmlSerializer(typeof(VaultExtensionPlaylists));

                    using (response)
                    {
                        // An empty or malformed reply makes Deserialize throw, which is handled
                        // like any other failure and yields null if the handler returns.
                        return (VaultExtensionPlaylists)ser.Deserialize(response);
                    }
                }
            }
            catch (System.Exception ex)
            {
                IOHelper.HandleException(ex, "GetPlaylists", userUid, null, null, OnAuthChange);
            }
            return null;
        }

        public VaultExtensionPlaylist UpdatePlaylist(string userUid, string playlistUid, string playlistName,
            string type, string email, string msisdn, string[] items)
        {
            throw new NotSupportedException();
        }
        #endregion

        /// <summary>
        /// Handed to IOHelper.HandleException by both playlist calls when they fail.
        /// </summary>
        public event AuthChangeHandler OnAuthChange;
    }
}

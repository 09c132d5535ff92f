// Stand-in for Mono's WCF web client (System.ServiceModel.Web.WebChannelFactory<T>).
// Under Mono 6.8 the framework's web channel cannot read or send a raw Stream body, replaces the
// Content-Type the caller set, drops If-Modified-Since, leaves query values unescaped and throws
// 4xx without the inner WebException that IOHelper maps, so none of the REST clients work. This
// type has the framework's name and namespace, so the client code compiles against it unchanged
// (the compiler prefers it and warns CS0436). Its channel sends each contract call with
// HttpWebRequest, built from the method's WebGet/WebInvoke attribute and the headers set on
// WebOperationContext.Current.OutgoingRequest, and leaves the reply's HttpResponseMessageProperty
// where OperationContext.Current.IncomingMessageProperties reads it. Errors are thrown as .NET
// Framework's WCF throws them. It relies on Mono's OperationContext and is for Mono only.

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Text;

namespace System.ServiceModel.Web
{
    /// <summary>
    /// Makes channels for a REST contract whose operations carry WebGet or WebInvoke; each call
    /// is one HTTP request to the base address plus "/" plus the bound UriTemplate.
    /// </summary>
    public class WebChannelFactory<TChannel>
    {
        private readonly Binding _binding;
        private readonly Uri _address;
        private readonly CookieContainer _cookies;

        public WebChannelFactory(Binding binding, Uri remoteAddress)
        {
            _binding = binding;
            _address = remoteAddress;
            WebHttpBinding webBinding = binding as WebHttpBinding;
            if (webBinding != null && webBinding.AllowCookies)
            {
                _cookies = new CookieContainer();
            }
        }

        public TChannel CreateChannel()
        {
            return (TChannel)new Channel(this).GetTransparentProxy();
        }

        /// <summary>
        /// Nothing to release: every call closes its own request.
        /// </summary>
        public void Abort()
        {
        }

        /// <summary>
        /// The transparent proxy behind a channel: contract methods go out over HTTP, the
        /// IClientChannel members (Dispose, Close, ...) do nothing.
        /// </summary>
        private sealed class Channel : RealProxy, IRemotingTypeInfo
        {
            // Mono's OperationContext.IncomingMessageProperties reads this internal property.
            private static readonly PropertyInfo _incomingMessage =
                typeof(OperationContext).GetProperty("IncomingMessage", BindingFlags.Instance | BindingFlags.NonPublic);

            private readonly WebChannelFactory<TChannel> _factory;

            public Channel(WebChannelFactory<TChannel> factory)
                : base(typeof(TChannel))
            {
                _factory = factory;
            }

            public string TypeName
            {
                get { return typeof(TChannel).FullName; }
                set { }
            }

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType.IsAssignableFrom(typeof(TChannel)) || fromType.IsAssignableFrom(typeof(IClientChannel));
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                MethodInfo method = (MethodInfo)call.MethodBase;
                try
                {
                    object result = null;
                    if (method.DeclaringType == typeof(object))
                    {
                        result = method.Invoke(this, call.Args);
                    }
                    else if (method.DeclaringType.IsAssignableFrom(typeof(TChannel)))
                    {
                        result = Send(method, call.Args);
                    }
                    else if (method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                    {
                        result = Activator.CreateInstance(method.ReturnType);
                    }
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception ex)
                {
                    return new ReturnMessage(ex, call);
                }
            }

            private object Send(MethodInfo method, object[] args)
            {
                WebGetAttribute webGet = (WebGetAttribute)Attribute.GetCustomAttribute(method, typeof(WebGetAttribute));
                WebInvokeAttribute webInvoke = (WebInvokeAttribute)Attribute.GetCustomAttribute(method, typeof(WebInvokeAttribute));
                if (webGet == null && webInvoke == null)
                {
                    throw new NotSupportedException(method.Name + " has no WebGet or WebInvoke attribute.");
                }
                string httpMethod = webGet != null ? "GET" : (webInvoke.Method ?? "POST");
                string template = webGet != null ? webGet.UriTemplate : webInvoke.UriTemplate;

                // Stream parameters are the raw body (Bare); every other parameter fills the template.
                Stream body = null;
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (typeof(Stream).IsAssignableFrom(parameters[i].ParameterType))
                    {
                        body = (Stream)args[i];
                    }
                    else
                    {
                        values[parameters[i].Name] = args[i];
                    }
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BindTemplate(template, values, method.Name));
                request.Method = httpMethod;
                // Vault.DownloadFile asks for gzip and inflates the body itself.
                request.AutomaticDecompression = DecompressionMethods.None;
                request.CookieContainer = _factory._cookies;
                int timeout = (int)Math.Min(int.MaxValue, _factory._binding.SendTimeout.TotalMilliseconds);
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                WebHttpBinding webBinding = _factory._binding as WebHttpBinding;
                if (webBinding != null && !webBinding.UseDefaultWebProxy)
                {
                    request.Proxy = webBinding.ProxyAddress == null ? null : new WebProxy(webBinding.ProxyAddress, webBinding.BypassProxyOnLocal);
                }

                WebOperationContext context = WebOperationContext.Current;
                if (context != null)
                {
                    OutgoingWebRequestContext outgoing = context.OutgoingRequest;
                    foreach (string name in outgoing.Headers.AllKeys)
                    {
                        SetHeader(request, name, outgoing.Headers[name]);
                    }
                    // Mono keeps these apart from Headers; on .NET they repeat what Headers holds.
                    SetHeader(request, "Accept", outgoing.Accept);
                    SetHeader(request, "Content-Type", outgoing.ContentType);
                    SetHeader(request, "User-Agent", outgoing.UserAgent);
                    SetHeader(request, "If-Modified-Since", outgoing.IfModifiedSince);
                }

                HttpWebResponse response;
                try
                {
                    if (body != null)
                    {
                        // Sent from the stream's current position, as WCF does.
                        if (body.CanSeek)
                        {
                            request.ContentLength = body.Length - body.Position;
                        }
                        else
                        {
                            request.SendChunked = true;
                        }
                        request.AllowWriteStreamBuffering = false;
                        using (Stream output = request.GetRequestStream())
                        {
                            body.CopyTo(output);
                        }
                    }
                    else if (httpMethod != "GET" && httpMethod != "HEAD")
                    {
                        request.ContentLength = 0;
                    }
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex)
                {
                    throw MapException(ex, request.RequestUri);
                }

                using (response)
                {
                    HttpResponseMessageProperty property = new HttpResponseMessageProperty();
                    property.StatusCode = response.StatusCode;
                    property.StatusDescription = response.StatusDescription;
                    foreach (string name in response.Headers.AllKeys)
                    {
                        property.Headers.Add(name, response.Headers[name]);
                    }

                    MemoryStream result = new MemoryStream();
                    using (Stream input = response.GetResponseStream())
                    {
                        input.CopyTo(result);
                    }
                    result.Position = 0;

                    OperationContext operationContext = OperationContext.Current;
                    if (operationContext != null)
                    {
                        Message reply = Message.CreateMessage(MessageVersion.None, (string)null);
                        reply.Properties[HttpResponseMessageProperty.Name] = property;
                        _incomingMessage.SetValue(operationContext, reply, null);
                    }
                    return method.ReturnType == typeof(void) ? null : result;
                }
            }

            /// <summary>
            /// Base address + "/" + template; path values escaped as segments, query values escaped
            /// as data, a null query value leaves its pair out, booleans are written true/false.
            /// </summary>
            private Uri BindTemplate(string template, Dictionary<string, object> values, string operation)
            {
                HashSet<string> bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string address = _factory._address.AbsoluteUri;
                StringBuilder uri = new StringBuilder(address.EndsWith("/") ? address : address + "/");

                int queryStart = template.IndexOf('?');
                string[] segments = (queryStart < 0 ? template : template.Substring(0, queryStart)).TrimStart('/').Split('/');
                for (int i = 0; i < segments.Length; i++)
                {
                    string name = VariableName(segments[i]);
                    uri.Append(i == 0 ? "" : "/").Append(name == null ? segments[i] : Uri.EscapeDataString(Format(values, name, bound) ?? ""));
                }

                if (queryStart >= 0)
                {
                    char separator = '?';
                    foreach (string pair in template.Substring(queryStart + 1).Split('&'))
                    {
                        int equals = pair.IndexOf('=');
                        string name = equals < 0 ? null : VariableName(pair.Substring(equals + 1));
                        string value = name == null ? null : Format(values, name, bound);
                        if (name != null && value == null)
                        {
                            continue;
                        }
                        uri.Append(separator).Append(name == null ? pair : pair.Substring(0, equals + 1) + Uri.EscapeDataString(value));
                        separator = '&';
                    }
                }

                foreach (string name in values.Keys)
                {
                    if (!bound.Contains(name))
                    {
                        throw new NotSupportedException(operation + ": parameter " + name + " is not in the UriTemplate.");
                    }
                }
                return new Uri(uri.ToString());
            }

            private static string VariableName(string part)
            {
                return part.Length > 2 && part[0] == '{' && part[part.Length - 1] == '}' ? part.Substring(1, part.Length - 2) : null;
            }

            private static string Format(Dictionary<string, object> values, string name, HashSet<string> bound)
            {
                object value;
                if (!values.TryGetValue(name, out value))
                {
                    throw new NotSupportedException("UriTemplate variable " + name + " has no parameter.");
                }
                bound.Add(name);
                if (value is bool)
                {
                    return (bool)value ? "true" : "false";
                }
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            private static void SetHeader(HttpWebRequest request, string name, string value)
            {
                if (value == null)
                {
                    return;
                }
                switch (name.ToLowerInvariant())
                {
                    case "accept":
                        request.Accept = value;
                        break;
                    case "content-type":
                        request.ContentType = value;
                        break;
                    case "user-agent":
                        request.UserAgent = value;
                        break;
                    case "if-modified-since":
                        DateTime since;
                        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out since))
                        {
                            request.IfModifiedSince = since;
                        }
                        break;
                    default:
                        request.Headers[name] = value;
                        break;
                }
            }

            /// <summary>
            /// The exceptions .NET Framework's HTTP channel and web behavior throw: 500 is a
            /// CommunicationException carrying only the status description; every other failure
            /// carries the WebException (with its HttpWebResponse) as InnerException.
            /// </summary>
            private static Exception MapException(WebException ex, Uri uri)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    switch (ex.Status)
                    {
                        case WebExceptionStatus.Timeout:
                            return new TimeoutException("The HTTP request to '" + uri + "' has exceeded the allotted timeout.", ex);
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            return new EndpointNotFoundException("There was no endpoint listening at " + uri + " that could accept the message.", ex);
                        default:
                            return new CommunicationException(ex.Message, ex);
                    }
                }

                string description = string.IsNullOrEmpty(response.StatusDescription) ? response.StatusCode.ToString() : response.StatusDescription;
                switch (response.StatusCode)
                {
                    case HttpStatusCode.InternalServerError:
                        return new CommunicationException(response.StatusDescription);
                    case HttpStatusCode.NotFound:
                        return new EndpointNotFoundException("There was no endpoint listening at " + uri + " that could accept the message.", ex);
                    case HttpStatusCode.ServiceUnavailable:
                        return new ServerTooBusyException("The HTTP service located at " + uri + " is unavailable.", ex);
                    case HttpStatusCode.GatewayTimeout:
                        return new TimeoutException(ex.Message, ex);
                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.Forbidden:
                        return new MessageSecurityException("The HTTP request was not authorized: (" + (int)response.StatusCode + ") " + description + ".", ex);
                    default:
                        return new ProtocolException("The remote server returned an unexpected response: (" + (int)response.StatusCode + ") " + description + ".", ex);
                }
            }
        }
    }
}

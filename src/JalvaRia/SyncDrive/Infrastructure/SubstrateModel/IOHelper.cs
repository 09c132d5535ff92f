/*
 * Sets up proxying for WCF web-HTTP calls and turns caught failures into the program's DV
 * exception types. ConfigureProxy sets a WebHttpBinding from registry settings and also changes
 * the process-wide WebRequest.DefaultWebProxy. HandleException unwraps an inner WebException and
 * passes it to HandleWebException, which reads the HTTP status from the response and hands it to
 * HandleWebErrorStatus. Most paths end in a throw; only null input and some 401 and 409 cases
 * return normally.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using JalvaRia.Common;
using System.Threading;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel {
	public class IOHelper {
        /// <summary>
        /// Configures the proxy.
        /// </summary>
        /// <param name="httpBinding">The HTTP binding.</param>
        public static void ConfigureProxy(ref WebHttpBinding httpBinding) {
            RegistryConfig.RegistryProvider regPvd = new RegistryConfig.RegistryProvider();
            // Any proxy type not listed falls to the default case, which turns off the binding's
            // default proxy and leaves WebRequest.DefaultWebProxy as it was.
            switch (regPvd.ProxyType) {
                case RegistryConfig.ProxyConfigType.NoProxy: {
                        // Clearing both the binding flag and the global default sends WCF and
                        // plain WebRequest traffic out directly.
                        httpBinding.UseDefaultWebProxy = false;
                        WebRequest.DefaultWebProxy = null;
                        Log.LogInformation("Not using proxy");
                        break;
                    }
                case RegistryConfig.ProxyConfigType.AutoDetectProxy: {
                        // The binding uses the default web proxy, which is set to the system's
                        // proxy settings, so a proxy is detected as the system finds it.
                        httpBinding.UseDefaultWebProxy = true;
                        WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                        Log.LogInformation("Using proxy auto-detect");
                        break;
                    }
                // This case also handles authenticated proxies: when a user name is stored, it
                // fetches credentials and applies them.
                case RegistryConfig.ProxyConfigType.ManualUnAuthenticatedProxy: {
                        var url = regPvd.ProxyHost;
                        var port = Convert.ToString(regPvd.ProxyPort);
                        Uri uri = new Uri("http://" + url + ":" + port);

                        // These start empty so that the Length checks below still work if the
                        // lookup leaves them unchanged.
                        string userName = "";
                        string password = "";
                        InfrastructureDirector.PersistenceManager.GetProxyCredentials(ref userName, ref password );

                        // With a user name, the proxy and its credentials go into the global
                        // default that the binding is told to use. An empty password is logged but
                        // still sent.
                        if (userName.Length > 0) {
                            Log.LogInformation("Using proxy authentication");
                            if (password.Length == 0) {
                                    Log.LogInformation("Empty proxy password");
                            }
                            httpBinding.UseDefaultWebProxy = true;
                            WebRequest.DefaultWebProxy = new WebProxy(uri) { Credentials = new NetworkCredential(userName, password) };
                        }
                        else {
                            // Without a user name, the binding gets the proxy address directly and
                            // the global default is not touched.
                            Log.LogInformation("Empty proxy username");
                            httpBinding.UseDefaultWebProxy = false;
                            httpBinding.ProxyAddress = uri;
                        }
                        Log.LogInformation("Connecting via proxy at: " + uri);
                        break;
                    }
                default: {
                        httpBinding.UseDefaultWebProxy = false;
                        break;
                    }
            }
        }

        /// <summary>
        /// The origin names the failing operation in every message. userUid, parm1 and parm2 reach
        /// messages only for web failures, and authHandler is passed through for 401 handling.
        /// </summary>
        public static void HandleException(Exception ex, string origin, string userUid, string parm1, string parm2, AuthChangeHandler authHandler) {
            if (ex == null) {
                return;
            }

            // The inner WebException is checked first, so a wrapped HTTP failure is mapped by its
            // status code rather than by the outer exception's type.
            if (ex.InnerException is WebException) {
                HandleWebException(ex.InnerException as WebException, origin, userUid, parm1, parm2, authHandler);
            } else if (ex is TimeoutException) {
                Log.LogError(string.Format("{0}: timeout: {1}", origin, ex.Message));
                throw new DVTimeoutException("Timeout during vault operation: " + origin, ex);
            }
            else if (ex is CommunicationException) {
                Log.LogError(string.Format("{0}: exception: {1}. The request URL might be incorrect.", origin, ex.Message));
                throw new DVInternalServerErrorException("Server error during " + origin, ex);
            }
            else {
                Log.LogError(string.Format("{0}: exception: {1}", origin, ex.Message));
                throw new DVException(ex.Message, ex);
            }
        }

        public static void HandleWebException(WebException ex, string origin, string userUid, string parm1, string parm2, AuthChangeHandler authHandler) {
            // For example, origin Upload, user u1 and parameters a and b give "WebException
            // (Upload), u1, a, b".
            string msg = string.Format("WebException ({0}), {1}, {2}, {3}", origin, userUid, parm1, parm2);
            var httpWebResponse = ex.Response as HttpWebResponse;
            if (httpWebResponse != null) {
                // errorList is null on this path, so a 206 reaching here always maps to
                // PartialContent and never to TariffSelection.
                HandleWebErrorStatus(httpWebResponse.StatusCode, ex, msg, authHandler, null);
            } else {
                // No HTTP response arrived, so the failure is reported as FailedToConnect.
                Log.LogError("Connection to server could not be established");
                throw new DVConnectionException(DVConnectionException.ErrorCode.FailedToConnect, "Connection to server could not be established", ex);
            }
        }

        /// <summary>
        /// Maps an HTTP status to a DV exception. The message argument is used only for 401 and
        /// 409; the other codes use fixed text. Callers may pass a null ex, and then 401 without a
        /// handler and 409 log the message and return without throwing.
        /// </summary>
        public static void HandleWebErrorStatus(HttpStatusCode code, WebException ex, string message, AuthChangeHandler authHandler, VaultErrors errorList) {
            switch(code) {
                case HttpStatusCode.Unauthorized: {
                        // When a handler is present, the 401 is treated as recoverable: the
                        // handler runs, nothing is thrown, and control returns to the caller.
                        if (authHandler != null) {
                            // Notify the main thread so the user can log in again.
                            authHandler();
                        } else {
                            Log.LogError(message);
                            if (ex != null) {
                                throw new DVAuthenticationException(message + ex.Message, ex);
                            }
                        }
                        break;
                    }
                // A 409 is reported as a suspended account.
                case HttpStatusCode.Conflict: {
                        Log.LogError(message);
                        if(ex != null) {
                            throw new DVSuspendedAccountException(message + ex.Message, ex);
                        }
                        break;
                    }
                // 500 and 404 throw without logging, unlike the neighbouring cases.
                case HttpStatusCode.InternalServerError: {
                        throw new DVInternalServerErrorException("Web exception: internal server error");
                    }
                case HttpStatusCode.NotFound: {
                        throw new DVResourceNotFoundException("Web exception: resource not found");
                    }
                case HttpStatusCode.Gone: {
                        Log.LogError("Web Exception: object no longer exists");
                        throw new DVResourceGoneException("Web Exception: object no longer exists");
                    }
                case HttpStatusCode.BadRequest: {
                        Log.LogError("Web exception: bad request");
                        throw new DVConnectionException(DVConnectionException.ErrorCode.BadRequest, "Web Exception: bad request");
                    }
                case HttpStatusCode.BadGateway: {
                        Log.LogError("Web exception: bad gateway");
                        throw new DVConnectionException(DVConnectionException.ErrorCode.BadGateway, "Web Exception: bad gateway");
                    }
                case HttpStatusCode.ProxyAuthenticationRequired: {
                        Log.LogError("Web exception: proxy authentication required");
                        throw new DVConnectionException(DVConnectionException.ErrorCode.ProxyAuthRequired, "Web Exception: proxy authentication required");
                    }
                case HttpStatusCode.PartialContent: {
                        // Only the first entry in the error list is checked, and 2022 is the
                        // single code that turns a 206 into TariffSelection.
                        if (errorList != null && errorList.errors[0].code == 2022L) {
                            Log.LogError("Web exception: tariff selection");
                            throw new DVConnectionException(DVConnectionException.ErrorCode.TariffSelection, "Web exception: tariff selection");
                        }
                        Log.LogError("Web exception: partial content");
                        throw new DVConnectionException(DVConnectionException.ErrorCode.PartialContent, "Web exception: partial content");
                    }
                default: {
                        // Any other status, success codes included, ends in a generic DVException
                        // that carries the status name and the WebException message.
                        throw new DVException(string.Format("Web error: {0}, {1}", code, ex.Message));
                    }
            }
        }
    }
}

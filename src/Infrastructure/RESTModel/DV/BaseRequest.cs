/*
 * Base for the call objects here: Execute logs the operation name to the shared wire statistics
 * and then runs the subclass MakeRequest. That method stores a stream in _stream and compares the
 * HTTP status with Success. It then either deserialises the reply and takes the cookie, or calls
 * SetErrors. Callers then read Succeeded, StatusCode, Cookie and the subclass result, and Dispose
 * closes whatever _stream holds.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using System.ServiceModel.Channels;

using JalvaRia.Common;


namespace Infrastructure.RESTModel.DV
{
    public abstract class BaseRequest : IDisposable
    {
        /// <summary>
        /// Holds the stream of the current call, which is the request body in AuthRequest and the
        /// reply elsewhere; Dispose closes it.
        /// </summary>
        protected Stream _stream;
        private IWireStatistics _wireStatistics;

        protected abstract void MakeRequest();

        public HttpStatusCode StatusCode
        {
            get;
            protected set;
        }

        public VaultErrors Errors
        {
            get;
            private set;
        }

        public string OperationDetail
        {
            get;
            private set;
        }

        public bool Succeeded
        {
            get
            {
                if (StatusCode == Success)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public string Cookie
        {
            get;
            private set;
        }

        /// <summary>
        /// Status a subclass treats as success: OK from the one-argument constructor, or the value
        /// passed to the two-argument one, such as Created.
        /// </summary>
        protected HttpStatusCode Success
        {
            get;
            set;
        }

        protected BaseRequest(string operation)
        {
            // StatusCode starts at OK; SetErrors records the status of a reply that failed.
            StatusCode = HttpStatusCode.OK;
            Success = HttpStatusCode.OK;
            Errors = null;
            _wireStatistics = WireStatistics.Instance;
            this.OperationDetail = operation;
            this.Cookie = null;
            _stream = null;
        }

        protected BaseRequest(string operation, HttpStatusCode success)
            : this(operation)
        {
            this.Success = success;
        }

        /// <summary>
        /// Statistics are logged before MakeRequest, so a call that throws is still counted;
        /// RequestFallbackHandler calls this once per attempt.
        /// </summary>
        public void Execute()
        {
            _wireStatistics.LogEvent(OperationDetail);
            MakeRequest();
        }

        protected void SetCookie(ref HttpResponseMessageProperty responseMessageProperty)
        {
            Cookie = responseMessageProperty.Headers.Get("Set-Cookie");
            if (Cookie == null)
            {
                Log.LogDebug0(OperationDetail + " - null cookie detected");
            }
        }

        /// <summary>
        /// Records the failed status; error bodies are only logged as UTF-8 text, Errors is not
        /// filled from them here.
        /// </summary>
        protected void SetErrors(ref Stream result, HttpStatusCode status)
        {
            // StatusCode is set before the body is read, so it holds the failed status even if
            // reading throws; read errors are logged and swallowed, not rethrown.
            StatusCode = status;
            try
            {
                Log.Logging.LogDebug0("BaseRequest.SetErrors", "Response status code from " + OperationDetail + " call: " + status.ToString());
                StreamReader sr = new StreamReader(result, Encoding.UTF8);
                string response = sr.ReadToEnd();
                Log.Logging.LogDebug0("BaseRequest.SetErrors", "Error response from " + OperationDetail + " call: " + response);
            }
            catch (Exception ex)
            {
                Log.LogError("Error deserialising error stream.", ex);
            }
        }

        public void Dispose()
        {
            // _stream is null when MakeRequest never ran or threw before assigning it.
            if (null != _stream)
            {
                _stream.Close();
                _stream.Dispose();
            }
        }

    }
}

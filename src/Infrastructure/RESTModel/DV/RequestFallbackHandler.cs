/*
 * Runs a request with retries: Execute waits on the retry event, stops its timer and calls the
 * request's Execute. If the failure wraps a WebException whose response status is
 * ServiceUnavailable, it raises the attempt count, logs, resets the event and calls Next before
 * looping again. Every other exception is rethrown unchanged.
 */
using System;
using System.Net;

using JalvaRia.Common;


namespace Infrastructure.RESTModel.DV
{
    public class RequestFallbackHandler : FallbackHandler
    {
        public RequestFallbackHandler(String paramsFallback) :
            base(paramsFallback)
        {
        }

        public static void Execute(ref BaseRequest request)
        {
            RetryObjects ro = new RetryObjects(ref _fallbackPeriods);

            // The loop keeps no count of its own; it ends only when the request returns or an
            // exception escapes.
            while (true)
            {
                try
                {
                    ro.Event.WaitOne();
                    ro.KillTimer();
                    request.Execute();
                    break;
                }
                catch (Exception e)
                {
                    if (e.InnerException != null && e.InnerException is WebException)
                    {
                        // It is probably enough to check for the ServiceUnavailable because that might
                        // change if we use these fallbacks in other request handlers which aren't explicit
                        // to the Authentication Service.
                        WebException we = ((WebException)e.InnerException);
                        HttpWebResponse hwr = (HttpWebResponse)(we.Response);
                        if (null != hwr && HttpStatusCode.ServiceUnavailable == hwr.StatusCode)
                        {
                            ro.Attempt = ro.Attempt + 1;
                            // The number logged is one above the stored Attempt.
                            Log.LogError("\'" + request.OperationDetail + "\'" + " call returned \'ServiceUnavailable\'. Retry attempt: " + (ro.Attempt + 1).ToString());
                            // The event is reset before Next, so the following WaitOne blocks
                            // until the event is signalled again.
                            ro.Event.Reset();
                            ro.Next();
                            continue;
                        }
                    }
                    throw;
                }
            }
        }

        public void Dispose()
        {
            base.Dispose();
        }
    }
}

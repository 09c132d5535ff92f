/*
 * Drives USB modem state checks through the retry timing of FallbackHandler, which is configured
 * from the fallback settings string.
 */
using System;

using Infrastructure.RESTModel.DV;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem
{
    public class USBModemStatePoller : FallbackHandler
    {
        int _pollingDefaultPeriod;

        public USBModemStatePoller(int pollingDefaultPeriod, String paramsFallback)
            : base(paramsFallback) 
        {
            _pollingDefaultPeriod = pollingDefaultPeriod;
        }

        public void Execute(OnTimerElapsed handler)
        {
            // Each call builds a new RetryObjects over the shared fallback periods and counts one
            // attempt before Next schedules the handler.
            RetryObjects retryObjects = new RetryObjects(ref _fallbackPeriods);
            retryObjects.OnTimerElapsedHandler = handler;
            retryObjects.Attempt += 1;
            retryObjects.Next();
        }

        public new void Dispose()
        {
            base.Dispose();
        }
    }
}

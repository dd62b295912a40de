/*
 * Low-level sender that posts prepared request bodies and can wait for pending posts.
 */
using System;

namespace BelroDor.AzureDevOps.EventTracking
{
    public interface IGoogleAnalyticsSender
    {
        void PostGoogleApiRequest(string postDataString, Action<object> logMessage);
        void WaitToFinish();
    }
}

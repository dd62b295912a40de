/*
 * Posts a prepared request body, logging through a callback, and waits for pending posts.
 */
using System;

namespace BelroDor.EventTracking
{
    public interface IGoogleAnalyticsSender
    {
        void PostGoogleApiRequest(string postDataString, Action<object> logMessage);
        void WaitToFinish();
    }
}

/*
 * Forwards every tracking call to the GoogleAnalytics4Api instance, and also to a
 * GoogleAnalyticsApi instance, but only when the object was constructed on or before a fixed
 * cutoff date. The date is checked once, in the constructor, so a long-running instance keeps its
 * choice after the cutoff passes.
 */
using System;

namespace BelroDor.EventTracking
{
    public class TransitionGoogleAnalyticsApi : IGoogleAnalyticsApi
    {
        private readonly GoogleAnalyticsApi _universalApi = null;
        private readonly GoogleAnalytics4Api _ga4Api = new GoogleAnalytics4Api();

        public TransitionGoogleAnalyticsApi()
        {
            if (DateTime.Today <= new DateTime(2023, 7, 1))
                _universalApi = new GoogleAnalyticsApi();
        }

        public void TrackEvent(string category, string action, string label, int? value = null, string custom1 = null)
        {
            _ga4Api.TrackEvent(category, action, label, value, custom1);
            // The null-conditional call skips the second backend when the constructor left it
            // null.
            _universalApi?.TrackEvent(category, action, label, value, custom1);
        }

        public void TrackException(string exceptionDetail, bool isFatal)
        {
            _ga4Api.TrackException(exceptionDetail, isFatal);
            _universalApi?.TrackException(exceptionDetail, isFatal);
        }

        public void WaitToFinish()
        {
            _ga4Api.WaitToFinish();
            _universalApi?.WaitToFinish();
        }
    }
}

/*
 * Wraps a GoogleAnalyticsApi that is created only when the constructor runs on or before a fixed
 * cutoff; otherwise the field stays null and every method does nothing.
 */
using System;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.EventTracking;

public class TransitionGoogleAnalyticsApi : IGoogleAnalyticsApi
{
    private readonly GoogleAnalyticsApi _universalApi;

    public TransitionGoogleAnalyticsApi()
    {
        // DateTime.Today gives the local date and is checked once per instance, so an instance
        // created before the cutoff keeps forwarding after it.
        if (DateTime.Today <= new DateTime(2023, 07, 01))
        {
            _universalApi = new GoogleAnalyticsApi();
        }
    }

    public void TrackEvent(string category, string action, string label, int? value = default, string custom1 = null)
    {
        _universalApi?.TrackEvent(category, action, label, value, custom1);
    }

    public void TrackException(string exceptionDetail, bool isFatal)
    {
        _universalApi?.TrackException(exceptionDetail, isFatal);
    }

    public void WaitToFinish()
    {
        _universalApi?.WaitToFinish();
    }
}

/*
 * Contract for sending tracking events and exceptions to Google Analytics, with a wait for pending
 * sends.
 */
namespace BelroDor.AzureDevOps.EventTracking
{
    public interface IGoogleAnalyticsApi
    {
        void TrackEvent(string category, string action, string label, int? value = null, string custom1 = null);
        void TrackException(string exceptionDetail, bool isFatal);
        void WaitToFinish();
    }
}

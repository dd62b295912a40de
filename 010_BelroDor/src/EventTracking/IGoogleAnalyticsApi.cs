/*
 * Defines the calls for sending tracked events and exceptions, and for waiting until pending sends
 * finish.
 */
namespace BelroDor.EventTracking
{
    public interface IGoogleAnalyticsApi
    {
        void TrackEvent(string category, string action, string label, int? value = null, string custom1 = null);
        void TrackException(string exceptionDetail, bool isFatal);
        void WaitToFinish();
    }
}

// Stand-in for the usage statistics service that the tool reports events and errors to: it sends
// nothing and only keeps what would have been sent, in this process.
using System.Collections.Generic;

namespace BelroDor.MTM.Interfaces.EventTracking
{
    public static class GoogleAnalyticsApi
    {
        public static List<string> Sent { get; } = new List<string>();

        public static void TrackEvent(string category, string action, string label, int? value = null)
        {
            lock (Sent)
                Sent.Add(string.Format("event {0}/{1}/{2}/{3}", category, action, label, value));
        }

        public static void TrackException(string exceptionDetail, bool isFatal)
        {
            lock (Sent)
                Sent.Add(string.Format("exception {0} fatal={1}", exceptionDetail, isFatal));
        }
    }
}

/*
 * Implements the trace listener with a WriteLine that does nothing, so everything sent to it is
 * discarded.
 */
namespace BelroDor.AzureDevOps.Synchronizer.Tracing
{
    public class NullTraceListener : ITraceListener
    {
        public void WriteLine(string message, int indent = 0, TraceHighlight highlight = TraceHighlight.Normal, bool newLine = true)
        {
        }
    }
}

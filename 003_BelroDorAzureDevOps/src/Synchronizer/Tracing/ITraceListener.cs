/*
 * Trace output sink; WriteLine defaults to empty text, no indent, Normal highlight and a trailing
 * line break, and TraceHighlight names the available styles.
 */
namespace BelroDor.AzureDevOps.Synchronizer.Tracing
{
    public interface ITraceListener
    {
        void WriteLine(string message="", int indent = 0, TraceHighlight highlight=TraceHighlight.Normal, bool newLine=true);
    }

    public enum TraceHighlight
    {
        Normal,
        Success,
        Skipped,
        Warning,
        Error,
        Verbose,
        Info
    }
}

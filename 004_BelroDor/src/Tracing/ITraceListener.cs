using System;

namespace BelroDor.Tracing;

/// <summary>
/// A sink for trace output. The timestamp is the elapsed time of the run, not a clock time.
/// </summary>
public interface ITraceListener
{
    /// <summary>
    /// With reportToPipeline set, the message is also sent to the build pipeline that runs the
    /// tool.
    /// </summary>
    void WriteLine(string message = "", int indent = 0, TraceHighlight highlight = TraceHighlight.Normal, bool newLine = true, int? firstLineIndent = null, TimeSpan? timestamp = null, bool consoleOnly = false, bool reportToPipeline = false);
}

/// <summary>
/// Supplies the listener and keeps output from parallel work grouped.
/// </summary>
public interface ITraceListenerProvider
{
    ITraceListener Get();

    /// <summary>
    /// Starting a session for output coming from parallel threads.
    /// </summary>
    /// <returns>Dispose when session is over.</returns>
    IDisposable StartParallelSession();
}

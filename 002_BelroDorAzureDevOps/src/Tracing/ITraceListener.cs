/*
 * Output sink for indented, highlighted lines, with an optional first-line indent and timestamp.
 */
using System;

namespace BelroDor.AzureDevOps.Tracing;

public interface ITraceListener
{
    void WriteLine(string message = "", int indent = 0, TraceHighlight highlight = TraceHighlight.Normal, bool newLine = true, int? firstLineIndent = null, TimeSpan? timestamp = null);
}

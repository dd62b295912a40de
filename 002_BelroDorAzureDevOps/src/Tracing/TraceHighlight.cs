/*
 * Highlight categories used to style console and trace output lines.
 */
namespace BelroDor.AzureDevOps.Tracing;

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

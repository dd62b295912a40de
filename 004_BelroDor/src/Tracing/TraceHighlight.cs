/*
 * Visual styles for trace output lines; Normal, the zero value, is the default.
 */
namespace BelroDor.Tracing;

public enum TraceHighlight
{
    Normal = 0,
    Success = 1,
    Skipped = 2,
    Warning = 3,
    Error = 4,
    Verbose = 5,
    Info = 6,
    Hint = 7,
    Announcement = 8,
}

/*
 * Console abstraction that reports interactivity, reads lines and keys, and writes output with a
 * highlight and indentation.
 */
namespace BelroDor.Tracing;

public interface IConsole
{
    bool UserInteractive { get; }

    string ReadLine();
    char ReadKey();
    /// <summary>
    /// By default output uses Normal highlight, no indent and ends the line.
    /// </summary>
    void WriteLine(string message = "", TraceHighlight highlight = TraceHighlight.Normal, int indent = 0, bool newLine = true, int? firstLineIndent = null, bool consoleOnly = false);
}

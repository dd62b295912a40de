/*
 * Console abstraction: an interactive flag, line and single-key input, and indented, highlighted
 * output lines.
 */
namespace BelroDor.AzureDevOps.Tracing;

public interface IConsole
{
    bool UserInteractive { get; }

    string ReadLine();

    char ReadKey();

    void WriteLine(string message = "", TraceHighlight highlight = TraceHighlight.Normal, int indent = 0, bool newLine = true, int? firstLineIndent = null);
}

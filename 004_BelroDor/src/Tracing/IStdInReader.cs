/*
 * Reads one line from standard input.
 */
namespace BelroDor.Tracing;

public interface IStdInReader
{
    string ReadLine();
}

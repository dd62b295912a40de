/*
 * Abstracts reading one line of text from standard input.
 */
namespace BelroDor.AzureDevOps.Tracing;

public interface IStdInReader
{
    string ReadLine();
}

/*
 * Contract reading one line of standard input.
 */
namespace BelroDor.AzureDevOps.Synchronizer.Tracing
{
    public interface IStdInReader
    {
        string ReadLine();
    }
}

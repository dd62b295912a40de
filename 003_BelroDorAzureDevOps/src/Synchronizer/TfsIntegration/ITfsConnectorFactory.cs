/*
 * Factory creating an ITfsConnector, which is IDisposable and so needs disposing by whoever holds
 * it.
 */
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public interface ITfsConnectorFactory
    {
        ITfsConnector CreateTfsConnector();
    }
}

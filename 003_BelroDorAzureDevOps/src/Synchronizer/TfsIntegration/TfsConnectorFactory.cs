/*
 * Creates a new TfsConnector from the stored settings and tracer on each call. Because the
 * connector connects and authenticates in its constructor, each call opens a fresh connection.
 */
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class TfsConnectorFactory : ITfsConnectorFactory
    {
        private readonly SyncSettings _settings;
        private readonly BelroDorTracer _tracer;

        public TfsConnectorFactory(SyncSettings settings, BelroDorTracer tracer)
        {
            _settings = settings;
            _tracer = tracer;
        }

        public ITfsConnector CreateTfsConnector()
        {
            return new TfsConnector(_settings, _tracer);
        }
    }
}

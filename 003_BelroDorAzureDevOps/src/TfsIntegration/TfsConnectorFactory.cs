/*
 * Keeps the settings and tracer and builds a new TfsConnector from them on each call. The
 * connector authenticates in its constructor, so every call opens and checks a fresh connection.
 */
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.TfsIntegration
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

/*
 * Creates Jira connectors from stored settings and a tracer, so each request for a connector
 * builds a new, freshly authenticated instance.
 */
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.JiraIntegration
{
    public class JiraConnectorFactory : ITfsConnectorFactory
    {
        private readonly SyncSettings _settings;
        private readonly BelroDorTracer _tracer;

        public JiraConnectorFactory(SyncSettings settings, BelroDorTracer tracer)
        {
            _settings = settings;
            _tracer = tracer;
        }

        /// <summary>
        /// Each call authenticates again, because the JiraConnector constructor probes the server.
        /// </summary>
        public ITfsConnector CreateTfsConnector() => new JiraConnector(_settings, _tracer);
    }
}

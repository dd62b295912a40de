/*
 * Creates Jira remote connections from the settings, tracer and container it holds. Every call
 * returns a new JiraConnection that is already initialized, so setup and authentication errors
 * surface to the caller here.
 */
using BoDi;
using BelroDor.Tracing;

namespace BelroDor.Integration.Jira
{
    public class JiraConnectorFactory : IRemoteConnectionFactory
    {
        private readonly SyncSettings _settings;
        private readonly BelroDorTracer _tracer;
        private readonly IObjectContainer _objectContainer;

        public JiraConnectorFactory(SyncSettings settings, BelroDorTracer tracer, IObjectContainer objectContainer)
        {
            _settings = settings;
            _tracer = tracer;
            _objectContainer = objectContainer;
        }

        public IRemoteConnection OpenRemoteConnection()
        {
            var connection = new JiraConnection(_settings, _tracer, _objectContainer);
            connection.Initialize();

            return connection;
        }
    }
}

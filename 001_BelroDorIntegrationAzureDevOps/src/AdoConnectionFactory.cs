/*
 * Creates a new AdoConnection from the stored settings, tracer and container each time a remote
 * connection is requested.
 */
using BoDi;
using BelroDor.IO;
using BelroDor.Tracing;

namespace BelroDor.Integration.AzureDevOps
{
    public class AdoConnectionFactory : IRemoteConnectionFactory
    {
        private readonly BelroDorSettings _settings;
        private readonly BelroDorTracer _tracer;
        private readonly IObjectContainer _objectContainer;
        private readonly ConsoleInteractiveCredentialsProvider _consoleInteractiveCredentialsProvider;

        public AdoConnectionFactory(BelroDorSettings settings, BelroDorTracer tracer, IObjectContainer objectContainer, ConsoleInteractiveCredentialsProvider consoleInteractiveCredentialsProvider)
        {
            _settings = settings;
            _tracer = tracer;
            _objectContainer = objectContainer;
            _consoleInteractiveCredentialsProvider = consoleInteractiveCredentialsProvider;
        }

        public IRemoteConnection OpenRemoteConnection()
        {

            // Uses the constructor's default performAuthenticate, so every open authenticates and
            // checks the server version, throwing BelroDorException on failure.
            return new AdoConnection(_settings, _tracer, _objectContainer);
        }
    }
}

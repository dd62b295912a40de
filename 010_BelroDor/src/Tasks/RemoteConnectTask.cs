/*
 * Opens the connection to the remote Azure DevOps project and makes it available to later tasks,
 * both by registering it in the object container and by storing it on the command context. A
 * BelroDorException from opening, registering or telemetry ends the run with FailedAndQuit. When
 * credentials came from the user configuration file, the error message names that file and the
 * remote URLs that were considered, and points to interactive entry. A successful dry run is
 * flagged with a warning that nothing will be changed.
 */
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Integration;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks
{
    [BelroDorTask(Stage.Connect)]
    public class RemoteConnectTask : BelroDorTaskBase
    {
        private readonly IRemoteConnectionFactory _remoteConnectionFactory;

        public RemoteConnectTask(IRemoteConnectionFactory remoteConnectionFactory)
        {
            _remoteConnectionFactory = remoteConnectionFactory;
        }

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"Connecting to Azure DevOps project {context.Settings.RemoteProjectUrl}...");

            try
            {
                var connection = _remoteConnectionFactory.OpenRemoteConnection();
                // Registered in the container before being stored on the context, so tasks
                // resolved from the container afterwards can receive it.
                connection.RegisterTo(context.ObjectContainer);
                context.RemoteConnection = connection;

                TelemetryService.Instance.TrackLicenseConnect(connection);

            }
            catch (BelroDorException ex)
            {
                var message = "Connection or authentication to server failed.";

                // The extra hint applies only to credentials from the user configuration; each
                // considered remote is listed by its combined project URL in single quotes,
                // separated by commas.
                if (context.CredentialsResolvedFromUserConfig)
                {
                    message += $" The credentials were resolved from the user configuration ({BelroDorConfigurationLoader.UserConfigFilePath}). " +
                               $"Please check the 'knownRemotes' sections with project URL(s) {string.Join(", ", context.ConsideredRemotesFromUserConfig.Select(r => "'" + r.GetCombinedProjectUrl() + "'"))} " +
                               $"in the file or specify '--user ?' to provide credentials interactively.";
                }

                context.Tracer.TraceTaskDoneWithError(this, message, ex);
                return TaskResult.FailedAndQuit;
            }

            // The dry-run warning comes after connecting, so a dry run still needs a working
            // connection and credentials.
            if (context.Settings.IsDryRun)
                context.Tracer.TraceTaskMessage(this, "BelroDor works in dry-run mode. No actual change is made either to Azure DevOps or to the local test files (feature files).", TraceHighlight.Warning);
            context.Tracer.TraceTaskDoneMessage(this, "Done.");

            return TaskResult.Completed;
        }
    }
}

/*
 * Turns a user-supplied build number into a build ID by querying the Azure DevOps build API within
 * the remote project. It reads the build pipeline reference from the publish context, expects that
 * reference to be set, and writes the ID it finds back into the same object. ShouldLoadBuild
 * states the condition for this task: a build number is present.
 */
using System.Linq;
using Microsoft.TeamFoundation.Build.WebApi;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(ProcessingPhaseOrder.PostProcess, OnDemandResolved = true)]
    public class AdoLoadBuildTask : BelroDorTaskBase
    {
        private readonly BelroDorSettings _settings;
        private readonly IAdoConnection _adoConnection;

        public AdoLoadBuildTask(BelroDorSettings settings, IAdoConnection adoConnection)
        {
            _settings = settings;
            _adoConnection = adoConnection;
        }

        public override TaskResult Perform(CommandContext context)
        {
            var publishTestResultContext = context.PublishTestResultContext.AsAdoContext();

            // With no build number there is nothing to resolve, and the task reports success.
            var buildNumber = publishTestResultContext.BuildPipelineReference.BuildNumber;
            if (buildNumber == null)
            {
                return TaskResult.Success;
            }

            var buildId = publishTestResultContext.BuildPipelineReference.BuildId;
            // An explicit build ID takes precedence, so no API call is made and the build number
            // is only reported as ignored.
            if (buildId != null)
            {
                context.Tracer.TraceInformation($"Both Build ID ({buildId.Value}) and Build Number ('{buildNumber}') was specified. The specified Build Number will be ignored.");
                return TaskResult.Success;
            }

            context.Tracer.TraceTaskStartMessage(this, $"Loading build '{buildNumber}'...");

            try
            {
                var buildClient = _adoConnection.GetBuildHttpClient();
                // The lookup is by project and build number. More than one match is treated as
                // ambiguous and thrown rather than picking one, for example two builds both
                // numbered '20.1'.
                var builds = buildClient.GetBuilds(_settings.RemoteProjectName, buildNumber);
                if (builds.Count > 1)
                {
                    throw new BelroDorException(ErrorCode.AdoApiFailed, $"Unable to load build '{buildNumber}'. Multiple builds found in the project with the same Build Number. Try specifying the Build ID instead or let BelroDor automatically detect the current build from the environment variables.");
                }

                var buildReference = builds.FirstOrDefault();
                // No match is reported as AdoBuildNotFound and fails the task without throwing.
                if (buildReference == null)
                {
                    context.Tracer.TraceTaskDoneWithError(this, ErrorCode.AdoBuildNotFound, $"Unable to find build '{buildNumber}'");
                    return TaskResult.Failed;
                }

                context.Tracer.TraceTaskDoneMessage(this, $"Build #{buildReference.Id} loaded.");
                // The resolved ID goes into the shared reference object, so anything that reads
                // the context afterwards sees a build ID.
                publishTestResultContext.BuildPipelineReference.BuildId = buildReference.Id;

                return TaskResult.Success;
            }
            catch (BelroDorException e)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", e);
                return TaskResult.Failed;
            }
        }

        /// <summary>
        /// Mirrors the first check in Perform: true whenever a build number is set, even if a build
        /// ID is also present.
        /// </summary>
        public static bool ShouldLoadBuild(CommandContext context)
        {
            var publishTestResultContext = context.PublishTestResultContext.AsAdoContext();
            var buildNumber = publishTestResultContext.BuildPipelineReference.BuildNumber;
            return buildNumber != null;
        }
    }
}

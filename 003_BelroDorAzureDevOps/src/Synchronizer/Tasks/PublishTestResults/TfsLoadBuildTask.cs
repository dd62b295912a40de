/*
 * Turns a configured build number into a build id for publishing. With no build number it does
 * nothing. Otherwise it queries the team project's builds by that number, takes the first, and
 * stores its Id in the shared context. TfsCreateTestRunTask prefers that id over a configured
 * BuildId.
 */
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Planning;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using Microsoft.TeamFoundation.Build.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.PublishTestResults
{
    [BelroDorTask(level: 2, OnDemandResolved = true)]
    public class TfsLoadBuildTask : BelroDorTaskBase
    {
        private readonly SyncSettings _settings;
        private readonly PublishTestResultContext _publishTestResultContext;
        private readonly ITfsServiceProvider _tfsServiceProvider;

        public TfsLoadBuildTask(SyncSettings settings, PublishTestResultContext publishTestResultContext, ITfsServiceProvider tfsServiceProvider)
        {
            _settings = settings;
            _publishTestResultContext = publishTestResultContext;
            _tfsServiceProvider = tfsServiceProvider;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            var buildNumber = context.Settings.Configuration.PublishTestResults.BuildNumber;
            // Returns Completed without tracing anything, the same condition that ShouldLoadBuild
            // checks.
            if (buildNumber == null)
                return TaskResult.Completed;

            context.Tracer.TraceTaskStartMessage(this, $"Loading build '{buildNumber}'...", TraceHighlight.Normal);
            try
            {
                var buildHttpClient = _tfsServiceProvider.GetBuildHttpClient();
                // If several builds match the number, whichever the service returns first is used.
                Build build = buildHttpClient.GetBuilds(_settings.TeamProjectName, buildNumber).FirstOrDefault();
                if (build == null)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Unable to find build '{buildNumber}'", TraceHighlight.Error);
                    return TaskResult.FailedAndQuit;
                }

                context.Tracer.TraceTaskDoneMessage(this, $"Build #{build.Id} loaded.", TraceHighlight.Success);
                _publishTestResultContext.BuildId = build.Id;
            }
            catch (BelroDorException ex)
            {
                // Only BelroDorException is turned into FailedAndQuit; other exceptions leave the
                // method unhandled.
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }
            return TaskResult.Completed;
        }

        /// <summary>
        /// Static so that a caller can decide from settings alone, before creating the task,
        /// whether a build lookup is needed.
        /// </summary>
        public static bool ShouldLoadBuild(SynchronizationContext context)
        {
            return context.Settings.Configuration.PublishTestResults.BuildNumber != null;
        }
    }
}

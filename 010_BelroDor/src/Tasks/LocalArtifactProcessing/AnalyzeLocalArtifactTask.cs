/*
 * Runs a local test case's analysis step before the inherited initialization. The push
 * synchronizer first analyzes the local artifact for the work item id. It then registers the link
 * data that analysis produced. Only when both succeed does the base Initialize run.
 */
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Plugins;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class AnalyzeLocalArtifactTask : SkippedLocalArtifactTask
    {
        PushSynchronizer synchronizer;

        public AnalyzeLocalArtifactTask(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, string reason, ILocalTestCaseTaskFactory localTestCaseTaskFactory, PushSynchronizer _synchronizer) : base(artifactSyncContext, id, reason, localTestCaseTaskFactory)
        {
            synchronizer = _synchronizer;
        }

        protected override bool Initialize(CommandContext context)
        {
            try
            {
                // linkDatas from this analysis is the input to RegisterLinks, so these two calls
                // must stay in this order.
                synchronizer.AnalyzeLocalArtifact(ArtifactSyncContext, Id, out LinkData[] linkDatas);
                synchronizer.RegisterLinks(ArtifactSyncContext, linkDatas, Id);
            }
            catch (BelroDorException)
            {
                // On a BelroDorException, the task-start message naming the artifact and id is
                // traced here and the exception is rethrown unchanged, so base Initialize is never
                // reached.
                context.Tracer.TraceTaskStartMessage(this, $"Analyzing local test case {ArtifactSyncContext.LocalArtifact.Name} (#{Id})...");
                throw;
            }

            return base.Initialize(context);
        }
    }
}

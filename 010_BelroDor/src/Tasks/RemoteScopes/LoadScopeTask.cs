/*
 * Two tasks load the remote scope the run works against, one for a project-wide scope and one for
 * a tag-based scope. Apart from the scope class they build and their start message, the two tasks
 * are identical. Each builds the scope from its connection, settings and synchronizer manager plus
 * the context tracer. It then initializes the scope, reports how many test cases it holds, and
 * publishes it on the context's remote scope manager for later tasks. A BelroDorException during
 * this ends the run with FailedAndQuit.
 */
using BelroDor.Integration;
using BelroDor.Integration.RemoteScopes;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.RemoteScopes
{
    [BelroDorTask(TaskExecutionOrder.Explicit, OnDemandResolved = true)]
    public class LoadProjectScopeTask : BelroDorTaskBase
    {
        private IRemoteConnection _remoteConnection;
        private BelroDorSettings _belroDorSettings;
        private IManagedWorkItemSynchronizerManager _managedWorkItemSynchronizerManager;

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading Azure DevOps project remote scope...");

            try
            {
                var remoteScope = new ProjectRemoteScope(_remoteConnection, context.Tracer, _belroDorSettings, _managedWorkItemSynchronizerManager);
                remoteScope.InitializeScope();
                context.Tracer.TraceTaskDoneMessage(this, $"{remoteScope.Description} loaded with {remoteScope.TestCaseCount} test cases.", TraceHighlight.Positive);

                // Assigned only after InitializeScope and the trace have succeeded, so a failed
                // initialization never puts a half-loaded scope on the manager.
                context.RemoteScopeManager.RemoteScope = remoteScope;
                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                // Only this exception type becomes a traced error; any other exception propagates
                // out of Perform unhandled.
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.FailedAndQuit;
            }
        }
    }

    [BelroDorTask(TaskExecutionOrder.Explicit, OnDemandResolved = true)]
    public class LoadTagScopeTask : BelroDorTaskBase
    {
        private IRemoteConnection _remoteConnection;
        private BelroDorSettings _belroDorSettings;
        private IManagedWorkItemSynchronizerManager _managedWorkItemSynchronizerManager;

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading Azure DevOps tag remote scope...");

            try
            {
                var remoteScope = new TagRemoteScope(_remoteConnection, context.Tracer, _belroDorSettings, _managedWorkItemSynchronizerManager);
                remoteScope.InitializeScope();
                context.Tracer.TraceTaskDoneMessage(this, $"{remoteScope.Description} loaded with {remoteScope.TestCaseCount} test cases.", TraceHighlight.Positive);

                // Same publish-after-initialize order as the project scope task, for the same
                // reason.
                context.RemoteScopeManager.RemoteScope = remoteScope;
                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.FailedAndQuit;
            }
        }
    }
}

/*
 * Checks whether a remote scope is configured and, if so, has the injected factory build the
 * matching load task. That task is queued as next, so the scope is loaded right after this task.
 * Static helpers let other code ask whether a scope is configured or already loaded.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Utils.Extensions;

namespace BelroDor.Tasks.RemoteScopes
{
    [BelroDorTask(TaskExecutionOrder.Explicit, OnDemandResolved = true)]
    public class PrepareLoadRemoteScopeTask : BelroDorTaskBase
    {
        private readonly IRemoteScopeTaskFactory _remoteScopeTaskFactory;

        public PrepareLoadRemoteScopeTask(IRemoteScopeTaskFactory remoteScopeTaskFactory)
        {
            _remoteScopeTaskFactory = remoteScopeTaskFactory;
        }

        public override TaskResult Perform(CommandContext context)
        {
            if (!ShouldSynchronizeRemoteScope(context))
            {
                return TaskResult.Skipped;
            }

            try
            {
                IBelroDorTask task = _remoteScopeTaskFactory.CreateLoadScopeTask(context);
                context.TaskQueue.EnqueueTaskAsNext(task);
            }
            catch (BelroDorException ex)
            {
                // The start message is written only on failure, so a successful preparation
                // produces no trace output of its own.
                context.Tracer.TraceTaskStartMessage(this, "Preparing remote scope...");
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);

                return TaskResult.FailedAndQuit;
            }

            return TaskResult.Completed;
        }

        public static bool IsRemoteScopeLoaded(CommandContext context)
        {
            return context.RemoteScopeManager.HasRemoteScope;
        }

        public static bool ShouldSynchronizeRemoteScope(CommandContext context)
        {
            // A scope type of "None" turns remote scope loading off, and Perform then returns
            // Skipped.
            return !context.Settings.Configuration.Remote.Scope.IsType("None");
        }
    }
}

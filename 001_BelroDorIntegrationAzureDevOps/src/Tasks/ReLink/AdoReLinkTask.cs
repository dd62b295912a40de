/*
 * Queues ReLinkUpdateConfigurationFileTask to run next, gated by that task's own
 * ShouldUpdateConfigurationFile predicate. A framework exception raised while queuing is traced
 * and reported as a failed task.
 */
using BelroDor.IntegrationInfrastructure;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.ReLink;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    [BelroDorTaskAttribute(TaskExecutionPhase.PostInitializationPrepareAndCheck, OnDemandResolved = true)]
    public class AdoReLinkTask : BelroDorTaskBase, IReLinkTask
    {
        public override TaskResult Perform(CommandContext context)
        {
            try
            {
                context.TaskQueue.EnqueueConditionedTaskAsNext<ReLinkUpdateConfigurationFileTask>(ReLinkUpdateConfigurationFileTask.ShouldUpdateConfigurationFile);
                return TaskResult.Success;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Preparing tasks for test result publishing failed.", ex);
                return TaskResult.Fail;
            }
        }
    }
}

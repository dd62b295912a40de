/*
 * Sets up the re-link command by registering ReLinkTaskFactory as the per-scenario task factory.
 * It then queues detection of the clone operation, loading of its details, and an optional CSV
 * load of extra work item clones, all ahead of the placeholder task. A framework exception raised
 * during this setup is traced and turns the result into a failure.
 */
using BelroDor.IntegrationInfrastructure;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.LocalArtifactProcessing;
using BelroDor.Tasks.ReLink;
using BelroDor.Tracing;
using BelroDor.Utils;
using static BelroDor.Tasks.ReLink.IPrepareReLinkTask;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    [BelroDorTaskAttribute(TaskExecutionPhase.PostInitializationPrepareAndCheck, OnDemandResolved = true)]
    public class AdoPrepareReLinkTask : BelroDorTaskBase, IPrepareReLinkTask
    {
        private readonly IPlaceholderTask _taskPlaceholder;

        public AdoPrepareReLinkTask(PrepareReLinkPlaceholderTask prepareReLinkPlaceholder)
        {
            _taskPlaceholder = prepareReLinkPlaceholder;
        }

        public override TaskResult Perform(CommandContext context)
        {
            try
            {
                // Later per-scenario tasks are created through ILocalTestCaseTaskFactory, so this
                // registration makes them re-link tasks.
                context.ObjectContainer.RegisterTypeAs<ReLinkTaskFactory, ILocalTestCaseTaskFactory>();
                // Detection must run before loading, because LoadAdoCloneOperationTask reads the
                // CloneOperationId that DetectAdoCloneOperationTask stores in ReLinkContext.
                context.TaskQueue.EnqueueTaskBefore<DetectAdoCloneOperationTask>(_taskPlaceholder);
                context.TaskQueue.EnqueueTaskBefore<LoadAdoCloneOperationTask>(_taskPlaceholder);
                // Queued only when ShouldLoadAdditionalWorkItemClones finds a non-empty
                // WorkItemClonesFile setting.
                context.TaskQueue.EnqueueConditionedTaskBefore<LoadAdditionalWorkItemClonesTask>(_taskPlaceholder, LoadAdditionalWorkItemClonesTask.ShouldLoadAdditionalWorkItemClones);

                return TaskResult.Success;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Preparing tasks for re-link failed.", ex);
                return TaskResult.Fail;
            }
        }
    }
}

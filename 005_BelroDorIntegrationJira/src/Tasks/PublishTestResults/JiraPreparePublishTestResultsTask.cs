/*
 * Prepares publishing test results for Jira by turning off test point validation in the command
 * context's publish state, so later steps reading that context skip the validation. On success the
 * task returns TaskResult.Success.
 */
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.Jira.Tasks.PublishTestResults
{
    [BelroDorTask(OnDemandResolved = true)]
    public class JiraPreparePublishTestResultsTask : BelroDorTaskBase, IPreparePublishTestResultsTask
    {
        private readonly IPlaceholderTask _taskPlaceholder;

        public JiraPreparePublishTestResultsTask(IPreparePublishTestResultsTask.PreparePublishTestResultsPlaceholderTask preparePublishTestResultsPlaceholder)
        {
            _taskPlaceholder = preparePublishTestResultsPlaceholder;
        }

        public override TaskResult Perform(Synchronization.CommandContext context)
        {
            // A BelroDorException is traced as this task's error and returned as TaskResult.Error.
            // Any other exception propagates to the caller.
            try
            {
                context.PublishTestResultContext.PerformTestPointValidation = false;
                return TaskResult.Success;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Preparing tasks for test result publishing failed.", ex);
                return TaskResult.Error;
            }
        }
    }
}

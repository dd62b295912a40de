/*
 * Sets up Azure DevOps test result publishing. It maps the local test case task factory to the
 * Azure DevOps one. It then queues loading tasks relative to two placeholder tasks: suite, build,
 * pipeline, configuration and test point loading before the first, and hierarchy loading plus a
 * second configuration and test point pass before the post-preparation one. Most tasks are queued
 * with a static predicate from their own class. Finally it turns off test point validation when
 * hierarchy publishing applies.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Tasks.LocalArtifactProcessing;
using BelroDor.Tasks.PublishTestResults;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(TaskPriority.PublishTestResultsPreparation, OnDemandResolved = true)]
    public class AdoPreparePublishTestResultsTask : BelroDorTaskBase, IPreparePublishTestResultsTask
    {
        private IPreparePublishTestResultsTask.PreparePublishTestResultsPlaceholderTask _testSuitePlaceholder;
        private IPreparePublishTestResultsTask.PostPreparePublishTestResultsPlaceholderTask _postTestSuitePlaceholder;

        public override TaskResult Perform(CommandContext context)
        {
            try
            {
                // Later resolutions of ILocalTestCaseTaskFactory from the object container get
                // AdoPublishTestResultsTaskFactory.
                context.ObjectContainer.RegisterTypeAs<AdoPublishTestResultsTaskFactory, ILocalTestCaseTaskFactory>();

                context.TaskQueue.EnqueueConditionedTaskBefore<AdoLoadTestSuiteForPublishTask>(
                    _testSuitePlaceholder, AdoLoadTestSuiteForPublishTask.ShouldLoadTestSuiteForPublish);

                context.TaskQueue.EnqueueConditionedTaskBefore<AdoLoadTestSuitesForMultiSuitePublishTask>(
                    _testSuitePlaceholder, AdoLoadTestSuitesForMultiSuitePublishTask.ShouldLoadTestSuitesForMultiSuitePublish);

                context.TaskQueue.EnqueueTaskBefore<AdoDetectPipelineAssociationTask>(
                    _testSuitePlaceholder);

                context.TaskQueue.EnqueueConditionedTaskBefore<AdoLoadBuildTask>(
                    _testSuitePlaceholder, AdoLoadBuildTask.ShouldLoadBuild);

                context.TaskQueue.EnqueueConditionedTaskBefore<AdoLoadTestRunConfigurationTask>(
                    _testSuitePlaceholder, AdoLoadTestRunConfigurationTask.ShouldLoadConfigurationAtPreparationTime);

                context.TaskQueue.EnqueueConditionedTaskBefore<AdoLoadTestSuitePointsTask>(
                    _testSuitePlaceholder, AdoLoadTestSuitePointsTask.ShouldLoadTestSuitePoints);


                // Hierarchy suites are loaded at the post-preparation placeholder, while the
                // single-suite and multi-suite loaders sit at the first one.
                context.TaskQueue.EnqueueConditionedTaskBefore<AdoLoadTestSuitesForHierarchyPublishTask>(
                    _postTestSuitePlaceholder, AdoLoadTestSuitesForHierarchyPublishTask.ShouldLoadTestSuitesForHierarchyPublishTask);

                // The configuration and test point loaders are queued at both placeholders. The
                // configuration loader gets a different predicate at each, and the test point
                // loader uses ShouldLoadTestSuitePoints at both.
                context.TaskQueue.EnqueueConditionedTaskBefore<AdoLoadTestRunConfigurationTask>(
                    _postTestSuitePlaceholder, AdoLoadTestRunConfigurationTask.ShouldLoadConfigurationAtPostPreparationTime);

                context.TaskQueue.EnqueueConditionedTaskBefore<AdoLoadTestSuitePointsTask>(
                    _postTestSuitePlaceholder, AdoLoadTestSuitePointsTask.ShouldLoadTestSuitePoints);

                // Uses the same predicate as the hierarchy task's queue condition.
                if (AdoLoadTestSuitesForHierarchyPublishTask.ShouldLoadTestSuitesForHierarchyPublishTask(context))
                {
                    context.PublishTestResultContext.PerformTestPointValidation = false;
                }

                return TaskResult.Success;
            }
            catch (BelroDorException ex)
            {
                // Only BelroDorException is turned into a failed result here.
                context.Tracer.TraceTaskDoneWithError(this, "Preparing tasks for test result publishing failed.", ex);
                return TaskResult.Failed;
            }
        }
    }
}

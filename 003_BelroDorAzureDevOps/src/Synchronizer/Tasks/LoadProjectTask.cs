/*
 * Loads the BDD project and expands the task queue with per-feature-file work. Perform creates a
 * loader, loads the project onto the context, fills the default feature language from the project
 * if none was configured, and tracks the load. It then enqueues, for each feature file, a process
 * task and its own scenario placeholder ahead of the feature synchronization placeholder. A
 * BelroDorException quits the run; other exceptions are not caught here.
 */
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(level: 2)]
    public class LoadProjectTask : BelroDorTaskBase
    {
        private readonly PlaceholderTask _featureSynchronizationPlaceholder;
        private readonly ProcessFeatureFileTask.Factory _processFeatureFileTaskFactory;
        private readonly IBddProjectLoaderFactory _projectLoaderFactory;

        public LoadProjectTask(PlaceholderTask featureSynchronizationPlaceholder, ProcessFeatureFileTask.Factory processFeatureFileTaskFactory, IBddProjectLoaderFactory projectLoaderFactory)
        {
            _featureSynchronizationPlaceholder = featureSynchronizationPlaceholder;
            _processFeatureFileTaskFactory = processFeatureFileTaskFactory;
            _projectLoaderFactory = projectLoaderFactory;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            IBddProjectLoader projectLoader = _projectLoaderFactory.CreateProjectLoader();
            context.Tracer.TraceTaskStartMessage(this, "Loading feature files from " + projectLoader.GetSourceDescription() + "...", TraceHighlight.Normal);
            try
            {
                context.BddProject = projectLoader.LoadProject();
                context.Tracer.LogDebug("Loaded file source: " + context.BddProject.Type);

                // A configured language takes precedence; the project's default only fills a null
                // setting.
                context.Settings.ConfiguredDefaultFeatureLanguage = context.Settings.ConfiguredDefaultFeatureLanguage ?? context.BddProject.DefaultFeatureFileLanguage;
                // FeatureFiles is enumerated here and again when the tasks below are created.
                int featureFileCount = context.BddProject.FeatureFiles.Count();
                EventTracker.TrackProjectLoad(context.BddProject.Type, featureFileCount);

                // Lazy LINQ: the tasks are created when EnqueueTasksBefore enumerates the
                // sequence.
                IEnumerable<IBelroDorTask> processFeatureFileTasks =
                    context.BddProject.FeatureFiles
                        .SelectMany(CreateProcessFeatureFileTasks);
                // E.g. files A and B yield ProcessA, PlaceholderA, ProcessB, PlaceholderB, placed
                // ahead of the feature synchronization placeholder.
                context.TaskQueue.EnqueueTasksBefore(_featureSynchronizationPlaceholder, processFeatureFileTasks);

                context.Tracer.TraceTaskDoneMessage(this, $"Loaded {featureFileCount} feature files.", TraceHighlight.Success);

                // Informational only: this strategy is reported to the user, not blocked.
                if (context.Settings.Configuration.Synchronization.Automation.Enabled &&
                    context.Settings.Configuration.Synchronization.Automation.TestExecutionStrategy == Configuration.TestExecutionStrategy.TestSuiteBasedExecutionWithScenarioOutlineWrappers)
                {
                    context.Tracer.TraceTaskMessage(this, "Info: Executing automated test cases using the 'TestSuite-based execution with Scenario Outline wrappers' strategy require a BelroDor SpecFlow plugin to be installed. Check http://links.example/automated-test-cases for details.", TraceHighlight.Info);
                }

                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// Each file gets its own level-4 placeholder, handed to its process task and yielded right
        /// after it.
        /// </summary>
        private IEnumerable<IBelroDorTask> CreateProcessFeatureFileTasks(IFeatureFileInput featureFileInput)
        {
            var scenarioSynchronizationPlaceholder = new PlaceholderTask(level: 4);

            yield return _processFeatureFileTaskFactory.CreateProcessFeatureFileTask(featureFileInput, scenarioSynchronizationPlaceholder);
            yield return scenarioSynchronizationPlaceholder;
        }
    }
}

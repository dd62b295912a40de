/*
 * Picks a project loader for the configured feature-file source and loads the project into the
 * shared context. Each local test container file then gets a processing task paired with its own
 * placeholder. All of these are queued ahead of a placeholder injected into this task. Along the
 * way it fills in a default feature language when none was configured, and it reports file counts
 * to event tracking and telemetry. A BelroDorException stops the run with FailedAndQuit.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(2)]
    public class LoadProjectTask : BelroDorTaskBase
    {
        /// <summary>
        /// Marks the point in the queue where the per-file processing tasks are inserted.
        /// </summary>
        private readonly PlaceholderTask _localTestCaseContainerSynchronizationPlaceholder; 
        private readonly ProcessLocalTestCaseContainerTask.Factory _processLocalTestCaseContainerTaskFactory;
        private readonly BddProjectLoaderProvider _projectLoaderProvider;

        public LoadProjectTask(PlaceholderTask localTestCaseContainerSynchronizationPlaceholder, ProcessLocalTestCaseContainerTask.Factory processLocalTestCaseContainerTaskFactory, BddProjectLoaderProvider projectLoaderProvider)
        {
            _localTestCaseContainerSynchronizationPlaceholder = localTestCaseContainerSynchronizationPlaceholder;
            _processLocalTestCaseContainerTaskFactory = processLocalTestCaseContainerTaskFactory;
            _projectLoaderProvider = projectLoaderProvider;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            try
            {
                // The base folder goes in with the source setting, so the loader can resolve paths
                // in the configuration against it.
                var args = new BddProjectLoaderArgs(context, context.Settings.Configuration.Local.FeatureFileSource, context.Settings.BaseFolder);
                var featureFileSourceLoader = _projectLoaderProvider.GetService(args, true);

                context.Tracer.TraceTaskStartMessage(this, $"Loading source files from {featureFileSourceLoader.GetSourceDescription(args)}...");
                // Later tasks read the project from context.BddProject, so this must be set before
                // the per-file tasks are queued.
                context.BddProject = featureFileSourceLoader.LoadProject(args);
                context.Tracer.LogVerbose("Loaded file source: " + context.BddProject.Type);

                // The configured language wins. The project's default culture is used only when
                // the setting is still null.
                context.Settings.AsSyncSettings().ConfiguredDefaultFeatureLanguage = context.Settings.AsSyncSettings().ConfiguredDefaultFeatureLanguage ?? context.BddProject.DefaultCulture;

                var localTestCaseContainerCount = context.BddProject.LocalTestContainerFiles.Count();
                // The name suggests counts, but this holds distinct file types ordered from most
                // to least frequent, with null types dropped. For types a, b, a it yields ["a",
                // "b"]. Ties keep the order in which each type first appears. The array is empty
                // when no file has a type.
                var localTestContainerFileExtensionCounts = context.BddProject.LocalTestContainerFiles.Select(sf => sf.Type).Where(type => type != null).GroupBy(type => type).
                    OrderByDescending(g => g.Count()).Select(g => g.Key).ToArray();

                EventTracker.TrackProjectLoad(context.BddProject.Type, localTestCaseContainerCount);
                // FirstOrDefault sends the most common type, or null when no file reported one.
                TelemetryServiceEvents.TrackSourceFiles(TelemetryService.Instance, localTestCaseContainerCount, context.BddProject.Type, localTestContainerFileExtensionCounts.FirstOrDefault());

                // Each file contributes two tasks, its processing task and then its placeholder,
                // so the flattened sequence alternates task and placeholder file by file.
                var processLocalTestCaseContainerTasks = context.BddProject.LocalTestContainerFiles.SelectMany(CreateProcessLocalTestCaseContainerTasks);
                context.TaskQueue.EnqueueTasksBefore(_localTestCaseContainerSynchronizationPlaceholder, processLocalTestCaseContainerTasks);

                context.Tracer.TraceTaskDoneMessage(this, $"Loaded {localTestCaseContainerCount} source files ({string.Join(", ", localTestContainerFileExtensionCounts)}).", TraceHighlight.Success);

                // This is only an informational note. It appears when automation is enabled with
                // the suite-based wrapper strategy, and it does not change the result.
                if (context.Settings.Configuration.Synchronization.Automation.Enabled &&
                    context.Settings.Configuration.Synchronization.Automation.TestExecutionStrategy == TestExecutionStrategy.TestSuiteBasedExecutionWithScenarioOutlineWrappers)
                {
                    context.Tracer.TraceTaskMessage(this, "Info: Executing automated test cases using the 'TestSuite-based execution with Scenario Outline wrappers' strategy require a BelroDor SpecFlow plugin to be installed. Check https://links.example/belrodor-suitebasedexec for details.", TraceHighlight.Info);
                }

                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Failure, ex);
                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// Yields two tasks per file. The processing task is handed the placeholder that follows
        /// it, so the scenario tasks it enqueues later are inserted at that spot in the queue.
        /// </summary>
        private System.Collections.Generic.IEnumerable<IBelroDorTask> CreateProcessLocalTestCaseContainerTasks(ISourceFile sourceFile)
        {
            // A fresh placeholder per file, created with the PreSynchronization order, keeps one
            // file's scenario tasks from mixing with another's.
            var scenarioSynchronizationPlaceholder = new PlaceholderTask(SynchronizationOrder.PreSynchronization);
            yield return _processLocalTestCaseContainerTaskFactory.CreateProcessLocalTestCaseContainerTask(sourceFile, scenarioSynchronizationPlaceholder);

            yield return scenarioSynchronizationPlaceholder;
        }
    }
}

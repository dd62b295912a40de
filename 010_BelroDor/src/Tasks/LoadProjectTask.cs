/*
 * Loads the local project and turns each of its source references into queued processing work. A
 * provider picks a loader for the command context, and the loaded project is stored on the
 * context. The project's default culture becomes the feature language only if none was configured.
 * The reference count and the most frequent reference type are sent to telemetry. For each
 * reference, a document-processing task and then its own placeholder are inserted before the
 * shared container placeholder. A BelroDorException anywhere in this flow ends the run with
 * FailedAndQuit.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks
{
    [BelroDorTask(Stage.LoadProject)]
    public class LoadProjectTask : BelroDorTaskBase
    {
        /// <summary>
        /// Marker in the task queue: the per-document tasks are inserted before it, and each
        /// processing task also receives it so it can place parallel test work in front of it.
        /// </summary>
        private readonly PlaceholderTask _localTestCaseContainerSynchronizationPlaceholder;
        private readonly ProcessSourceDocumentTask.Factory _processLocalTestCaseContainerTaskFactory;
        private readonly SyncProjectLoaderProvider _projectLoaderProvider;

        public LoadProjectTask(PlaceholderTask localTestCaseContainerSynchronizationPlaceholder, ProcessSourceDocumentTask.Factory processLocalTestCaseContainerTaskFactory, SyncProjectLoaderProvider projectLoaderProvider)
        {
            _localTestCaseContainerSynchronizationPlaceholder = localTestCaseContainerSynchronizationPlaceholder;
            _processLocalTestCaseContainerTaskFactory = processLocalTestCaseContainerTaskFactory;
            _projectLoaderProvider = projectLoaderProvider;
        }

        public override TaskResult Perform(CommandContext context)
        {
            try
            {
                var args = new SyncProjectLoaderArgs(context);
                // Asks the provider to throw rather than return no loader when none fits these
                // arguments.
                var loader = _projectLoaderProvider.GetService(args, throwOnMissingService: true);

                context.Tracer.TraceTaskStartMessage(this, $"Loading source files from {loader.GetProjectDescription(args)}...");

                context.Project = loader.LoadProject(args);

                context.Tracer.LogVerbose($"Loaded file source: {context.Project.Type}");

                // The ??= keeps a language that was already configured; the project's default
                // culture only fills it when it is null.
                context.Settings.AsSyncSettings().ConfiguredDefaultFeatureLanguage ??= context.Project.DefaultCulture;

                var count = context.Project.SourceReferences.Count();
                // Ranks the distinct non-null reference types by how many references have each,
                // most common first; e.g. types A, B, B, null give [B, A], while count above is
                // still 4.
                var types = context.Project
                    .SourceReferences
                    .Select(sf => sf.Type)
                    .Where(type => type != null)
                    .GroupBy(type => type,
                             type => type,
                             (key, g) => new {
                                     key,
                                     count = g.Count()
                             })
                    .OrderByDescending(g => g.count)
                    .Select(g => g.key)
                    .ToArray();
                // FirstOrDefault gives the most common type, or null when no reference has a type.
                TelemetryService.Instance.TrackSourceFiles(count, context.Project.Type, types.FirstOrDefault());

                // SelectMany is lazy, so the per-reference tasks and their placeholders are built
                // only when this sequence is enumerated.
                var synchronizationTasks = context.Project.SourceReferences.SelectMany(CreateProcessLocalTestCaseContainerTasks);

                context.TaskQueue.EnqueueTasksBefore(_localTestCaseContainerSynchronizationPlaceholder, synchronizationTasks);

                context.Tracer.TraceTaskDoneMessage(this, $"Loaded {count} source files ({string.Join(", ", types)}).");

                // Only a notice: the run goes on the same way whether or not this condition holds.
                if (context.Settings.Configuration.Synchronization.Automation.Enabled && context.Settings.Configuration.Synchronization.Automation.TestExecutionStrategy == TestExecutionStrategy.TestSuiteCurrentPointSuiteWrapper)
                    context.Tracer.TraceTaskMessage(this, "Info: Executing automated test cases using the 'TestSuite-based execution with Scenario Outline wrappers' strategy requires a BelroDor SpecFlow plugin to be installed. Check https://links.example/suitebasedexec for details.", TraceHighlight.Info);

            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                // Any BelroDorException from loading, telemetry or queueing ends the whole run;
                // other exception types are not caught here.
                return TaskResult.FailedAndQuit;
            }

            return TaskResult.Completed;
        }

        /// <summary>
        /// Yields two tasks per reference, in order: the processing task, then a fresh placeholder
        /// that the processing task enqueues its sequential work before, so that work lands between
        /// the two.
        /// </summary>
        private IEnumerable<IBelroDorTask> CreateProcessLocalTestCaseContainerTasks(ISourceReference sourceReference)
        {
            var scenarioSynchronizationPlaceholder = new PlaceholderTask(PlaceholderTaskType.TestCaseProcessing);
            yield return _processLocalTestCaseContainerTaskFactory.CreateProcessLocalTestCaseContainerTask(sourceReference, scenarioSynchronizationPlaceholder, _localTestCaseContainerSynchronizationPlaceholder);
            yield return scenarioSynchronizationPlaceholder;
        }
    }
}

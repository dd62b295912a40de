/*
 * Parses one source file into the shared context's LocalTestCaseContainer. It then queues a
 * synchronization task for each scenario ahead of this file's placeholder, plus a feature-file
 * generation task when design-time generation is on. A parse error yields FailedAndContinue, so
 * the remaining files still run. A file with no scenarios yields Skipped. Instances are built by
 * the nested Factory, which supplies the file and placeholder.
 */
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tasks.ScenarioProcessing;
using BelroDor.AzureDevOps.Tracing;
using System.Linq;
using BelroDor.AzureDevOps.Synchronization;
using BoDi;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(3)]
    public class ProcessLocalTestCaseContainerTask : BelroDorTaskBase
    {
        /// <summary>
        /// Instances need both per-file values and shared services, so creation goes through the
        /// object container.
        /// </summary>
        public class Factory
        {
            private readonly IObjectContainer _container;

            public Factory(IObjectContainer container)
            {
                _container = container;
            }
            
            public ProcessLocalTestCaseContainerTask CreateProcessLocalTestCaseContainerTask(ISourceFile sourceFile, PlaceholderTask scenarioSynchronizationPlaceholder)
            {
                // Only the file and the placeholder are passed here, because they differ for each
                // file. The other constructor parameters are not supplied at this call.
                return _container.CreateWithResolvedArgs<ProcessLocalTestCaseContainerTask>(sourceFile, scenarioSynchronizationPlaceholder);
            }
        }
        
        public override string ToString()
        {
            // Traces show which file a task belongs to, for example
            // "ProcessLocalTestCaseContainerTask('Features/Login.feature')".
            return GetType().Name + $"('{_sourceFile.ProjectRelativePath}')";
        }

        private readonly ISourceFile _sourceFile;
        /// <summary>
        /// Provided by LoadProjectTask. Every task this instance queues is placed before it.
        /// </summary>
        private readonly PlaceholderTask _scenarioSynchronizationPlaceholder;
        private readonly LocalTestCaseContainerParserProvider _parserProvider;
        private readonly ILocalTestCaseTaskFactory _localTestCaseTaskFactory;

        public ProcessLocalTestCaseContainerTask(
            ISourceFile sourceFile, 
            PlaceholderTask scenarioSynchronizationPlaceholder, 
            LocalTestCaseContainerParserProvider parserProvider, 
            ILocalTestCaseTaskFactory localTestCaseTaskFactory)
        {
            _sourceFile = sourceFile;
            _scenarioSynchronizationPlaceholder = scenarioSynchronizationPlaceholder;
            _parserProvider = parserProvider;
            _localTestCaseTaskFactory = localTestCaseTaskFactory;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Processing " + context.Tracer.GetPathForTrace(_sourceFile) + "...");

            try
            {
                // The parse result is written into context.LocalTestCaseContainer, not returned.
                // The lines below read it back from the context straight away.
                ParseFeatureFile(context);
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Warning: Invalid feature file => skipped.", TraceHighlight.Warning, ex);
                // An invalid file is downgraded to a warning. The run continues with the other
                // files instead of quitting.
                return TaskResult.FailedAndContinue;
            }

            var scenarios = context.LocalTestCaseContainer.LocalTestCases;
            if (!scenarios.Any())
            {
                context.Tracer.TraceTaskDoneMessage(this, "The file does not contain scenarios => skipped.", TraceHighlight.Skipped);
                // A parsed file with zero scenarios queues nothing, not even the generation task.
                return TaskResult.Skipped;
            }

            context.Tracer.TraceTaskMessage(this, $"Loaded {scenarios.Length} scenarios.");

            context.Tracer.TraceTaskMessage(this, _localTestCaseTaskFactory.ProcessMethodLabel + " scenarios...");
            // Each scenario gets a TestCaseSyncContext that bundles the scenario, its container
            // and the run context. The factory then turns that context into a task.
            var localTestCaseSynchronizationTasks = scenarios.Select(scenario => CreateLocalTestCaseSynchronizationTask(scenario, context.LocalTestCaseContainer, context));
            context.TaskQueue.EnqueueTasksBefore(_scenarioSynchronizationPlaceholder, localTestCaseSynchronizationTasks);

            if (GenerateFeatureFileTask.IsDesignTimeGenerationEnabledForFeatureFile(context, _sourceFile))
            {
                // This task also goes ahead of the same placeholder, so it stays within this
                // file's section of the queue.
                context.TaskQueue.EnqueueTaskBefore<GenerateFeatureFileTask>(_scenarioSynchronizationPlaceholder, _sourceFile);
            }

            return TaskResult.Completed;
        }

        private IBelroDorTask CreateLocalTestCaseSynchronizationTask(ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, SynchronizationContext context)
        {
            var testCaseSyncContext = CreateTestCaseSyncContext(localTestCase, localTestCaseContainer, context);
            return _localTestCaseTaskFactory.CreateLocalTestCaseSynchronizationTask(testCaseSyncContext);
        }

        private static TestCaseSyncContext CreateTestCaseSyncContext(ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, SynchronizationContext context)
        {
            return new TestCaseSyncContext(localTestCase, localTestCaseContainer, context);
        }

        private void ParseFeatureFile(SynchronizationContext context)
        {
            var args = new LocalTestCaseContainerParseArgs(context.BddProject, _sourceFile, context);
            // The provider chooses a parser from the project, the file and the context together.
            var parser = _parserProvider.GetService(args, true);
            context.LocalTestCaseContainer = parser.Parse(args);
        }
    }
}

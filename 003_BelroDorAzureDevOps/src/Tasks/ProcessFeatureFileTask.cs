using System.Linq;
using BoDi;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tasks.ScenarioProcessing;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(3)]
    public class ProcessFeatureFileTask : BelroDorTaskBase
    {
        private readonly ISourceFile _sourceFile;
        private readonly PlaceholderTask _scenarioSynchronizationPlaceholder;
        private readonly LocalTestCaseContainerParserProvider _parserProvider;
        private readonly IScenarioTaskFactory _scenarioTaskFactory;
        private readonly BelroDorTracer _tracer;

        public override string ToString()
        {
            return GetType().Name + "('" + _sourceFile.ProjectRelativePath + "')";
        }

        public ProcessFeatureFileTask(ISourceFile sourceFile, PlaceholderTask scenarioSynchronizationPlaceholder, LocalTestCaseContainerParserProvider parserProvider, IScenarioTaskFactory scenarioTaskFactory, BelroDorTracer tracer)
        {
            _sourceFile = sourceFile;
            _scenarioSynchronizationPlaceholder = scenarioSynchronizationPlaceholder;
            _parserProvider = parserProvider;
            _scenarioTaskFactory = scenarioTaskFactory;
            _tracer = tracer;
        }

        /// <summary>
        /// A parse failure yields FailedAndContinue rather than throwing, so one invalid file does
        /// not stop processing of the other files.
        /// </summary>
        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Processing " + context.Tracer.GetPathForTrace(_sourceFile) + "...");
            try
            {
                ParseFeatureFile(context);
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Warning: Invalid feature file => skipped.", TraceHighlight.Warning, ex);
                return TaskResult.FailedAndContinue;
            }

            // The parsed container is stored on the context, so the scenario tasks created below
            // read the container of this file.
            ILocalTestCase[] localTestCases = context.LocalTestCaseContainer.LocalTestCases;
            // A file with no scenarios is reported as Skipped, and no scenario tasks or generator
            // task are queued for it.
            if (!localTestCases.Any())
            {
                context.Tracer.TraceTaskDoneMessage(this, "The file does not contain scenarios => skipped.", TraceHighlight.Minor);
                return TaskResult.Skipped;
            }

            context.Tracer.TraceTaskMessage(this, string.Format("Loaded {0} scenarios.", localTestCases.Length));
            context.Tracer.TraceTaskMessage(this, _scenarioTaskFactory.ProcessMethodLabel + " scenarios...");

            // Select is lazy; the scenario tasks are created only when the queue enumerates this
            // sequence.
            var scenarioSynchronizationTasks = localTestCases.Select(scenario =>
                CreateScenarioSynchronizationTask(scenario, context.LocalTestCaseContainer, context));

            // Inserting before the placeholder keeps scenario tasks in file order and ahead of
            // whatever follows the placeholder.
            context.TaskQueue.EnqueueTasksBefore(_scenarioSynchronizationPlaceholder, scenarioSynchronizationTasks);

            if (CreateFeatureFileGeneratorTask.IsGeneratorNeeded(context))
            {
                // The generator task is also queued before the placeholder, after this file's
                // scenario tasks, so it runs once those scenarios have been processed.
                context.TaskQueue.EnqueueTaskBefore<GenerateFeatureFileTask>(_scenarioSynchronizationPlaceholder, _sourceFile);
            }

            return TaskResult.Completed;
        }

        private IBelroDorTask CreateScenarioSynchronizationTask(ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, SynchronizationContext context)
        {
            var testCaseSyncContext = CreateScenarioSyncContext(localTestCase, localTestCaseContainer, context);
            return _scenarioTaskFactory.CreateScenarioSynchronizationTask(testCaseSyncContext);
        }

        private static TestCaseSyncContext CreateScenarioSyncContext(ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, SynchronizationContext context)
        {
            return new TestCaseSyncContext(localTestCase, localTestCaseContainer, context);
        }

        private void ParseFeatureFile(SynchronizationContext context)
        {
            var args = new LocalTestCaseContainerParseArgs(context.BddProject, _sourceFile, context);
            // The second argument requests a parser for this file; the parse below assumes one is
            // returned.
            var parser = _parserProvider.GetService(args, true);
            context.LocalTestCaseContainer = parser.Parse(args);
        }

        /// <summary>
        /// Creates tasks through the container so the remaining constructor dependencies are
        /// resolved, while the file and placeholder are passed explicitly.
        /// </summary>
        public class Factory
        {
            private readonly IObjectContainer _container;

            public Factory(IObjectContainer container)
            {
                _container = container;
            }

            public ProcessFeatureFileTask CreateProcessFeatureFileTask(ISourceFile sourceFile, PlaceholderTask scenarioSynchronizationPlaceholder)
            {
                return _container.CreateWithResolvedArgs<ProcessFeatureFileTask>(sourceFile, scenarioSynchronizationPlaceholder);
            }
        }
    }
}

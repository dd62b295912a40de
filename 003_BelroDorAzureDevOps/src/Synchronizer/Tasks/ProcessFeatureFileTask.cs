/*
 * Parses a single feature file, then schedules the work for its scenarios. ParseFeatureFile stores
 * three things on the shared SynchronizationContext: the parsed Gherkin document, a feature file
 * updater built on that document, and the feature's dialect. CreateFeatureContext reads those
 * values back, so parsing must happen first. An invalid file returns FailedAndContinue, and a file
 * with no feature or no scenarios returns Skipped. Otherwise one task per scenario, chosen by the
 * injected scenario task factory, is inserted into the queue ahead of the placeholder task,
 * followed when needed by a GenerateFeatureFileTask for the same input.
 */
using System;
using Gherkin;
using Gherkin.Ast;
using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(TaskBlock.ProcessFeatureFiles)]
    public class ProcessFeatureFileTask : BelroDorTaskBase
    {
        //it is important for ToString()
        private readonly IFeatureFileInput _featureFileInput;

        /// <summary>
        /// Marker task already in the queue; scenario tasks and the generator task are inserted in
        /// front of it rather than at the end.
        /// </summary>
        readonly PlaceholderTask _scenarioSynchronizationPlaceholder;
        readonly BelroDorGherkinParser _parser;
        /// <summary>
        /// Decides which task each scenario gets. Its ProcessMethodLabel appears in the trace, and
        /// PullTaskFactory, for example, passes "Synchronizing".
        /// </summary>
        readonly IScenarioTaskFactory _scenarioTaskFactory;
        readonly BelroDorTracer _tracer;

        public override string ToString()
        {
            // For example, "ProcessFeatureFileTask('Features/Login.feature')".
            return GetType().Name + $"('{_featureFileInput.ProjectRelativePath}')";
        }

        public ProcessFeatureFileTask(IFeatureFileInput featureFileInput, PlaceholderTask scenarioSynchronizationPlaceholder, BelroDorGherkinParser parser, IScenarioTaskFactory scenarioTaskFactory, BelroDorTracer tracer)
        {
            _featureFileInput = featureFileInput;
            _scenarioSynchronizationPlaceholder = scenarioSynchronizationPlaceholder;
            _parser = parser;
            _scenarioTaskFactory = scenarioTaskFactory;
            _tracer = tracer;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Processing " + context.Tracer.GetPathForTrace(_featureFileInput) + "...");

            // Only ParserException is turned into a result; any other exception from parsing
            // propagates out of Perform.
            try
            {
                ParseFeatureFile(context);
            }
            catch (ParserException e)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Warning: Invalid feature file => skipped.", TraceHighlight.Warning, e);
                return TaskResult.FailedAndContinue;
            }

            // Feature is null when the parsed document has no Feature element, such as a file that
            // is empty or holds only comments.
            var feature = context.GherkinDocument.Feature;
            if (feature == null)
            {
                context.Tracer.TraceTaskDoneMessage(this, "The file does not contain feature element => skipped.", TraceHighlight.Skipped);
                return TaskResult.Skipped;
            }

            if (!feature.GetScenarios().Any())
            {
                context.Tracer.TraceTaskDoneMessage(this, "The file does not contain scenarios => skipped.", TraceHighlight.Skipped);
                return TaskResult.Skipped;
            }

            context.Tracer.TraceTaskMessage(this, $"Loaded {feature.GetScenarios().Count()} scenarios.");

            context.Tracer.TraceTaskMessage(this, $"{_scenarioTaskFactory.ProcessMethodLabel} scenarios...");
            // Built once and shared by the scenario sync context of every scenario in this file.
            var featureContext = CreateFeatureContext(_featureFileInput, context);
            // Select is deferred, so each scenario's task is created when the sequence is
            // enumerated, in file order.
            var tasks = feature.GetScenarios()
                .Select(scenario => CreateScenarioSynchronizationTask(scenario, featureContext));
            context.TaskQueue.EnqueueTasksBefore(_scenarioSynchronizationPlaceholder, tasks);

            // The generator task is enqueued after the scenario tasks, and it is also placed ahead
            // of the placeholder.
            if (CreateFeatureFileGeneratorTask.IsGeneratorNeeded(context))
                context.TaskQueue.EnqueueTaskBefore<GenerateFeatureFileTask>(_scenarioSynchronizationPlaceholder, _featureFileInput);

            return TaskResult.Completed;
        }

        private IBelroDorTask CreateScenarioSynchronizationTask(Scenario scenario, FeatureContext featureContext)
        {
            var scenarioSyncContext = CreateScenarioSyncContext(featureContext, scenario);
            return _scenarioTaskFactory.CreateScenarioSynchronizationTask(scenarioSyncContext);
        }

        private static FeatureContext CreateFeatureContext(IFeatureFileInput featureFileInput, SynchronizationContext context)
        {
            return new FeatureContext(context.BddProject, featureFileInput, context.GherkinDocument, context.GherkinDialect);
        }

        private static ScenarioSyncContext CreateScenarioSyncContext(FeatureContext featureContext, Scenario scenario)
        {
            return new ScenarioSyncContext(featureContext, scenario);
        }

        private void ParseFeatureFile(SynchronizationContext context)
        {
            // If this throws, none of the three context properties below are assigned for this
            // file.
            var gherkinDocument = _parser.ParseFeatureFile(_featureFileInput);
            context.GherkinDocument = gherkinDocument;
            // The updater wraps the same document object that is stored on the context, so
            // scenario tasks edit this parsed tree through context.FeatureFileUpdater.
            context.FeatureFileUpdater = CreateUpdater(gherkinDocument, context.BddProject);

            // Dialect comes from the feature's language. It stays null when there is no feature,
            // which Perform then reports as Skipped.
            context.GherkinDialect = gherkinDocument.Feature == null ? null : context.GherkinParser.DialectProvider.GetDialect(gherkinDocument.Feature.Language, null);
        }

        /// <summary>
        /// Virtual so that a subclass can supply another updater. The default ignores bddProject.
        /// </summary>
        protected virtual IFeatureFileUpdater CreateUpdater(GherkinDocument document, IBddProject bddProject)
        {
            return new FeatureFileUpdater(document, _tracer);
        }

        public class Factory
        {
            readonly IObjectContainer _container;

            public Factory(IObjectContainer container)
            {
                _container = container;
            }

            public ProcessFeatureFileTask CreateProcessFeatureFileTask(IFeatureFileInput featureFileInput, PlaceholderTask scenarioSynchronizationPlaceholder)
            {
                // The input and the placeholder are passed explicitly; the parser, scenario task
                // factory and tracer parameters are left to the container.
                return _container.CreateWithResolvedArgs<ProcessFeatureFileTask>(featureFileInput, scenarioSynchronizationPlaceholder);
            }
        }
    }
}

/*
 * Parses one source document and queues a synchronization task for each local test case and
 * requirement it holds, or marks the document as skipped. Scope and filter expressions are first
 * evaluated on the file reference alone, and a definite False skips the file before it is parsed.
 * After parsing, test tasks are created while a ref counter tracks what is left of the license
 * limit. The outcome decides whether the document is skipped, logged, or ends the run for going
 * over the limit. Test tasks go either into a shared ParallelSubTasks before the container
 * placeholder, or in sequence before this document's own placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoDi;
using BelroDor;
using BelroDor.Expressions;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.LocalArtifactProcessing;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks
{
    [BelroDorTask(Stage.ParseLocal)]
    public partial class ProcessSourceDocumentTask : BelroDorTaskBase
    {
        /// <summary>
        /// Static, so every document checks the queue for the same instance;
        /// HandleLocalRequirements enqueues it only when the queue does not already contain it.
        /// </summary>
        private static readonly DisplayHeadingTask DeferredProcessingHeadingTask = new DisplayHeadingTask("Deferred processing of requirements...", visibilityLevel: 0);

        private readonly ISourceReference _sourceReference;
        /// <summary>
        /// This document's own placeholder, queued right after this task by the loading task;
        /// sequential test and requirement tasks are inserted before it.
        /// </summary>
        private readonly PlaceholderTask _testCaseSynchronizationPlaceholder;
        /// <summary>
        /// Shared container placeholder; the ParallelSubTasks holding test tasks from all documents
        /// is kept directly before it.
        /// </summary>
        private readonly PlaceholderTask _containerSynchronizationPlaceholder;
        private readonly SourceDocumentParserProvider _parserProvider;
        private readonly ILocalTestCaseTaskFactory _localTestCaseTaskFactory;
        /// <summary>
        /// Requirement tasks hand their deferred work to a callback that enqueues it before this
        /// placeholder.
        /// </summary>
        private readonly PostSynchronizationPlaceholderTask _postSynchronizationPlaceholder;

        public override string ToString()
        {
            return $"{GetType().Name}('{_sourceReference.ProjectRelativePath}')";
        }

        public override TaskResult Perform(CommandContext context)
        {
            // The start message is registered as a delayed event and written only where
            // headerTrace.Perform is called below; the skip paths call Cancel instead, so a
            // skipped document need not print a header.
            using (var headerTrace = context.Tracer.AsBelroDorTracer().AddDelayedTraceEvent(t => t.TraceTaskStartMessage(this, $"Processing {context.Tracer.GetPathForTrace(_sourceReference)}...")))
            {
                ISourceDocument sourceDocument;
                try
                {
                    // Cheap check on the source reference alone, done before any parsing.
                    if (IsFileSkipped(context, out var becauseOutOfScope))
                    {
                        HandleSkippedContainer(context, headerTrace, becauseOutOfScope);
                        return TaskResult.Skipped;
                    }

                    sourceDocument = ParseLocalTestCaseContainer(context);
                }
                catch (BelroDorSkipException ex)
                {
                    // A skip signalled during parsing yields Skipped, not an error.
                    context.Tracer.TraceTaskDoneMessage(this, ex.SkipMessage, highlight: TraceHighlight.Skipped);
                    return TaskResult.Skipped;
                }
                catch (BelroDorException ex)
                {
                    // Parse errors are wrapped as QuestionableFileContent with the file path and
                    // recorded in the summary; the result fails only this document, not the whole
                    // run.
                    var questionableFileException = new BelroDorException(ErrorCode.QuestionableFileContent, $"Invalid source document '{_sourceReference.ProjectRelativePath}'", ex);
                    context.Tracer.TraceTaskDoneWithError(this, "Failed.", questionableFileException);
                    context.SummaryAggregator.RegisterLocalTestCaseProcessingFailure(new TraceErrorItem(questionableFileException.Message, questionableFileException, questionableFileException.GetErrorId(), null, _sourceReference));
                    return TaskResult.WorkItemSynchronizationError;
                }

                var localTestCases = sourceDocument.LocalTestCases;
                // Materialized once, because it is checked with Any, passed on, and enumerated
                // again in HandleLocalRequirements.
                var localRequirements = GetLocalRequirements(sourceDocument).ToArray();
                var anyLocalRequirement = localRequirements.Any();

                if (!localTestCases.Any() && !anyLocalRequirement)
                {
                    context.Tracer.TraceTaskDoneMessage(this, "The file does not contain tests => skipped.", highlight: TraceHighlight.Skipped);
                    return TaskResult.Skipped;
                }

                var licenseLimit = context.LicenseScenarioLimit;
                // Example: a limit of 100 with 97 already counted gives 3. ToArray runs the
                // lambdas at once and in order, so each counting test lowers this value through
                // the ref parameter as its task is created.
                var remainingFromLimit = licenseLimit - context.SummaryAggregator.LocalTestCasesCountingForLimit;
                var generatedTasks = localTestCases.Select(localTestCase => CreateLocalTestCaseSynchronizationTask(localTestCase, sourceDocument, context, ref remainingFromLimit)).ToArray();

                var outOfScopeCases = generatedTasks.OfType<OutOfScopeLocalArtifactTask>().Count();
                var skippedCases = generatedTasks.OfType<SkippedLocalArtifactTask>().Count();

                // Also true when the document has no tests (0 == 0); since the empty case returned
                // above, that only happens when requirements exist, and those block the skip
                // below.
                var allOutOfScope = generatedTasks.Length == outOfScopeCases;
                var noNonSkippedCases = (generatedTasks.Length - outOfScopeCases - skippedCases) <= 0;
                // With container skipping allowed, a document is skipped when every test is out of
                // scope or filtered out; otherwise only when all are out of scope. Example: 5
                // tests, 2 out of scope and 3 filtered are skipped only when
                // CanSkipContainersOnFilter is set. A document with any requirement is never
                // skipped here.
                var skipContainer = (context.Settings.AsSyncSettings().CanSkipContainersOnFilter ? noNonSkippedCases : allOutOfScope) && !anyLocalRequirement;

                // The test count is shown when the document has tests to process, and always in
                // verbose mode.
                if ((!skipContainer && !noNonSkippedCases) || context.Tracer.IsVerbose)
                {
                    var outOfScopeDetails = outOfScopeCases > 0 ? $", {outOfScopeCases} of them out-of-scope" : "";

                    // NOTE Other artifacts are not counted here, only parsed tests
                    context.Tracer.TraceTaskMessage(this, $"Loaded {localTestCases.Length} tests{outOfScopeDetails}.");
                }

                if (skipContainer)
                {
                    HandleSkippedContainer(context, headerTrace, allOutOfScope);
                    return TaskResult.Skipped;
                }

                // Every test is filtered out but the document is kept, e.g. because of
                // requirements or because container skipping is off. It is reported once as
                // skipped, and the skipped tasks are marked Silent, since this line already covers
                // them.
                if (noNonSkippedCases && !context.Tracer.IsVerbose)
                {
                    var filteredOutReason = outOfScopeCases > 0
                                                ? $"all of them are out-of-scope ({outOfScopeCases}) or filtered out ({skippedCases})"
                                                : $"all of them are filtered out";
                    context.Tracer.TraceTaskDoneMessage(this, $"Loaded {localTestCases.Length} tests, {filteredOutReason} => skipped.", highlight: TraceHighlight.Skipped);
                    foreach (var skippedTask in generatedTasks.OfType<SkippedLocalArtifactTask>())
                        skippedTask.Silent = true;
                }

                // Going over the license limit ends the whole run, unlike the per-document
                // failures above.
                if (context.SummaryAggregator.LocalTestCasesCountingForLimit > licenseLimit)
                {
                    context.SummaryAggregator.OverLicenseLimitError(context.LicenseType, context.Tracer, this);
                    return TaskResult.FailedAndQuit;
                }

                // The delayed header is written only when there are tests to process, or in
                // verbose mode; Cancel follows in every case.
                if (!noNonSkippedCases || context.Tracer.IsVerbose)
                    headerTrace.Perform(context.Tracer);
                headerTrace.Cancel();

                // Requirements are handled even when every test was filtered out, and this happens
                // before the test tasks are queued.
                HandleLocalRequirements(localRequirements, sourceDocument, context);

                var suppressVerboseTestMessages = noNonSkippedCases && !context.Tracer.IsVerbose;
                // The parallel path needs parallel sync enabled, the Synchronized or
                // PreserveClientStates action, and at least one test left to process (or verbose
                // mode).
                if (!context.Settings.Configuration.ToolSettings.DisableParallelSync && (context.SyncAction == SyncAction.Synchronized || context.SyncAction == SyncAction.PreserveClientStates) && !suppressVerboseTestMessages)
                {
                    // Documents share one ParallelSubTasks: if the task just before the container
                    // placeholder is already one, this document's tasks are added to it instead of
                    // starting a new group.
                    var processingPlaceholderTask = context.TaskQueue.GetTaskBefore(_containerSynchronizationPlaceholder) as ParallelSubTasks;
                    if (processingPlaceholderTask != null)
                        processingPlaceholderTask.AddSubTasks(generatedTasks);
                    else
                    {
                        var methodTitle = _localTestCaseTaskFactory.ProcessMethodLabel + " tests...";
                        processingPlaceholderTask = new ParallelSubTasks(generatedTasks, visibilityLevel: 3, displayHeading: methodTitle);
                        context.TaskQueue.EnqueueTaskBefore(_containerSynchronizationPlaceholder, processingPlaceholderTask);
                    }
                }
                else
                {
                    // Sequential path: the heading is left out when every test is filtered and
                    // output is not verbose, but the tasks are still queued before this document's
                    // own placeholder.
                    if (!suppressVerboseTestMessages)
                        context.TaskQueue.EnqueueTaskBefore(_testCaseSynchronizationPlaceholder, new DisplayHeadingTask(_localTestCaseTaskFactory.ProcessMethodLabel + " tests...", visibilityLevel: 1));
                    context.TaskQueue.EnqueueTasksBefore(_testCaseSynchronizationPlaceholder, generatedTasks);
                }

                return TaskResult.Completed;
            }
        }

        /// <summary>
        /// A document whose LocalRequirements is null yields an empty sequence instead of failing.
        /// </summary>
        private IEnumerable<ILocalRequirement> GetLocalRequirements(ISourceDocument sourceDocument)
        {
            if (sourceDocument.LocalRequirements != null)
            {
                foreach (var localRequirement in sourceDocument.LocalRequirements)
                    yield return localRequirement;
            }
        }

        /// <summary>
        /// Requirement tasks always go in sequence before this document's placeholder, with their
        /// own heading, whichever path the test tasks take.
        /// </summary>
        private void HandleLocalRequirements(ILocalRequirement[] localRequirements, ISourceDocument sourceDocument, CommandContext context)
        {
            if (localRequirements.Length == 0)
                return;

            // The callback runs whenever a requirement task hands over deferred work. The first
            // call while the shared heading is not yet queued adds that heading before the
            // post-synchronization placeholder; each call then adds its task there.
            var generatedTasks = localRequirements
                .Select(localRequirement => CreateLocalRequirementSynchronizationTask(localRequirement, sourceDocument, context, postSyncTask =>
                                                                                                                        {
                                                                                                                            if (!context.TaskQueue.ContainsTask(DeferredProcessingHeadingTask))
                                                                                                                                context.TaskQueue.EnqueueTaskBefore(_postSynchronizationPlaceholder, DeferredProcessingHeadingTask);
                                                                                                                            context.TaskQueue.EnqueueTaskBefore(_postSynchronizationPlaceholder, postSyncTask);
                                                                                                                        }))
                .Where(task => task != null).ToArray();

            // Null results from the factory were dropped above, so a document whose requirements
            // produce no task gets no heading.
            if (generatedTasks.Any())
            {
                context.TaskQueue.EnqueueTaskBefore(_testCaseSynchronizationPlaceholder, new DisplayHeadingTask(_localTestCaseTaskFactory.ProcessMethodLabel + " requirements...", visibilityLevel: 1));
                context.TaskQueue.EnqueueTasksBefore(_testCaseSynchronizationPlaceholder, generatedTasks);
            }
        }

        /// <summary>
        /// Shared by the skip before parsing and the skip after it: it cancels the header, prints
        /// the reason only in verbose mode, and counts the document as out of scope or filtered out
        /// in the summary.
        /// </summary>
        private void HandleSkippedContainer(CommandContext context, DelayedTraceEvent headerTrace, bool becauseOutOfScope)
        {
            if (context.Tracer.IsVerbose)
            {
                var skippedReason = becauseOutOfScope ? "Out-of-scope" : "Filtered out";
                context.Tracer.TraceTaskDoneMessage(this, skippedReason + " => skipped.", highlight: TraceHighlight.Skipped);
            }

            headerTrace.Cancel();

            if (becauseOutOfScope)
                context.SummaryAggregator.IncrementOutOfScopeContainer();
            else
                context.SummaryAggregator.IncrementSkippedContainer();
        }

        /// <summary>
        /// Input for evaluating scope and filter expressions before parsing, when only the source
        /// reference is known.
        /// </summary>
        private class SourceFileOnlyInput: ILocalTestCaseExpressionInput
        {
            public SourceFileOnlyInput(ISourceReference sourceReference)
            {
                SourceReference = sourceReference;
            }

            public ISourceReference SourceReference { get; }
            public IEnumerable<string> Tags => null! /* indicates to the expression evaluator that tags should be considered missing */;
            public string Name => null! /* indicates to the expression evaluator that name should be considered missing */;
        }

        /// <summary>
        /// A scope expression, when set, decides on its own: the file is skipped only when the
        /// partial result is definitely False, so an unknown result keeps it. becauseOutOfScope is
        /// set to true even when the file is kept, but the caller only reads it on a skip.
        /// </summary>
        private bool IsFileSkipped(CommandContext context, out bool becauseOutOfScope)
        {
            becauseOutOfScope = false;

            var settings = context.Settings.AsSyncSettings();
            var includeScopeExpression = settings.SourceFileScope;
            if (includeScopeExpression != null)
            {
                var partialResult = includeScopeExpression.EvaluatePartial(new SourceFileOnlyInput(_sourceReference));
                becauseOutOfScope = true;
                return partialResult == PartialBoolean.False;
            }

            // if filters are set like "--filter !tag", we do not want to skip entire files, because a single scenario might have "tag" and would be executed
            if (!settings.CanSkipContainersOnFilter)
                return false;

            // Filter check, reached only without a scope expression and with container skipping
            // allowed; when no filter is set, the file is kept.
            var filterExpression = settings.SourceFileFilter;
            return filterExpression != null &&
                   filterExpression.EvaluatePartial(new SourceFileOnlyInput(_sourceReference)) == PartialBoolean.False;
        }

        private IBelroDorTask CreateLocalTestCaseSynchronizationTask(ILocalTestCase localTestCase, ISourceDocument sourceDocument, CommandContext context, ref int remaining)
        {
            // In evaluation mode, every test met once remaining is zero or below is marked
            // over-limit-skipped. Only the call that brings the aggregator's count to 1 emits the
            // warning and the telemetry.
            var evaluationOverLimitSkipped = context.Settings.Configuration.ToolSettings.EvaluationMode && !(remaining > 0);
            var artifactSyncContext = CreateArtifactSyncContext(localTestCase, sourceDocument, context, evaluationOverLimitSkipped);

            if (evaluationOverLimitSkipped && context.SummaryAggregator.IncrementEvaluationOverLimitSkipped() == 1)
            {
                var limit = context.LicenseScenarioLimit;
                TelemetryService.Instance.TrackLocalTestCaseLimitHit(limit);
                context.Tracer.TraceWarning(WarningCode.EvaluationLimitHit,
                    $"You have reached the scenario limit {limit} of your license, but 'evaluation mode' is enabled, so all remaining scenarios will be skipped but the synchronization process will complete. " +
                    $"Please check plans at https://links.example/plans or contact sales@vendor.example to obtain a time-limited fully functional evaluation license.", context: artifactSyncContext);
            }

            var result = _localTestCaseTaskFactory.CreateLocalTestCaseSynchronizationTask(artifactSyncContext);
            // Out-of-scope and over-limit tests do not use up the limit; e.g. remaining 2 with
            // tests [in scope, out of scope, in scope] ends at 0.
            if (!(result is OutOfScopeLocalArtifactTask) && !evaluationOverLimitSkipped)
                remaining--;
            // Every returned task is counted as created, and all but excluded ones are also
            // counted as not excluded.
            if (!(result is IExcludedScenarioTask))
                context.SummaryAggregator.IncrementNotExcludedLocalTestCases();
            context.SummaryAggregator.IncrementCreatedLocalArtifactProcessingTasks();
            return result;
        }

        private IBelroDorTask CreateLocalRequirementSynchronizationTask(ILocalRequirement localRequirement, ISourceDocument sourceDocument, CommandContext context, Action<IBelroDorTask> queuePostSyncTask)
        {
            var artifactSyncContext = CreateArtifactSyncContext(localRequirement, sourceDocument, context, evaluationOverLimitSkipped: false);

            var result = _localTestCaseTaskFactory.CreateLocalRequirementSynchronizationTask(artifactSyncContext, queuePostSyncTask);
            context.SummaryAggregator.IncrementCreatedLocalArtifactProcessingTasks();
            return result;
        }

        private ArtifactSyncContext CreateArtifactSyncContext(ILocalArtifact localArtifact, ISourceDocument sourceDocument, CommandContext context, bool evaluationOverLimitSkipped)
        {
            // Requirements are named by a term built from their synchronization target type; every
            // other artifact uses the test case term.
            var artifactTerm = localArtifact is ILocalRequirement localRequirement ? new Term(localRequirement.RequirementSynchronization.TargetType) : Terms.TestCase;

            return new ArtifactSyncContext(localArtifact, sourceDocument, context, evaluationOverLimitSkipped, artifactTerm);
        }

        /// <summary>
        /// Builds tasks through the object container, with the source reference and both
        /// placeholders passed explicitly; the loading task calls it once per source reference.
        /// </summary>
        public class Factory
        {
            private readonly IObjectContainer _container;

            public Factory(IObjectContainer container)
            {
                _container = container;
            }

            public ProcessSourceDocumentTask CreateProcessLocalTestCaseContainerTask(ISourceReference sourceReference, PlaceholderTask localTestCaseSynchronizationPlaceholder, PlaceholderTask localTestCaseContainerSynchronizationPlaceholder)
            {
                return _container.CreateWithResolvedArgs<ProcessSourceDocumentTask>(sourceReference, localTestCaseSynchronizationPlaceholder, localTestCaseContainerSynchronizationPlaceholder);
            }
        }
    }
}

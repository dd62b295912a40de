/*
 * Processes one source file as a queued task. It checks the file against scope and filter, parses
 * it into a container stored on the shared context, and builds one synchronization task per test
 * case and per requirement. It then checks the license scenario limit and inserts the new tasks
 * before a placeholder so they run in queue order. Requirement tasks get a callback that puts
 * their follow-up work before the post-synchronization placeholder, behind one shared deferred
 * heading. The "Processing" trace line is held back, so skipped files stay quiet unless tracing is
 * verbose. The nested Factory takes the file and placeholder and resolves the other dependencies
 * from the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoDi;
using BelroDor.Parsing;
using BelroDor.Plugins;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.LocalTestCaseProcessing;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks
{
    [BelroDorTask(3)]
    public class ProcessLocalTestCaseContainerTask : BelroDorTaskBase
    {
        /// <summary>
        /// One static instance is shared by every task of this type, so the ContainsTask check
        /// before enqueuing it looks for the same object each time.
        /// </summary>
        private static readonly DisplayHeadingTask DeferredProcessingHeadingTask =
            new DisplayHeadingTask("Deferred processing of requirements...", 0);

        private readonly ISourceFile _sourceFile;
        /// <summary>
        /// Marks where in the queue the tasks built for this file are inserted.
        /// </summary>
        private readonly PlaceholderTask _localTestCaseSynchronizationPlaceholder;
        private readonly LocalTestCaseContainerParserProvider _parserProvider;
        private readonly LocalTestCaseProcessing.ILocalTestCaseTaskFactory _localTestCaseTaskFactory;
        /// <summary>
        /// Marks where deferred follow-up tasks from requirement processing are inserted.
        /// </summary>
        private readonly PostSynchronizationPlaceholderTask _postSynchronizationPlaceholder;

        public class Factory
        {
            private readonly IObjectContainer _container;

            public Factory(IObjectContainer container)
            {
                _container = container;
            }

            public ProcessLocalTestCaseContainerTask CreateProcessLocalTestCaseContainerTask(
                ISourceFile sourceFile,
                PlaceholderTask localTestCaseSynchronizationPlaceholder)
            {
                // Only the file and placeholder are passed explicitly; the parser provider, task
                // factory and post-synchronization placeholder are resolved from the container.
                return _container.CreateWithResolvedArgs<ProcessLocalTestCaseContainerTask>(
                    sourceFile,
                    localTestCaseSynchronizationPlaceholder);
            }
        }

        public override string ToString() => $"{GetType().Name}('{_sourceFile.ProjectRelativePath}')";

        public ProcessLocalTestCaseContainerTask(
            ISourceFile sourceFile,
            PlaceholderTask localTestCaseSynchronizationPlaceholder,
            LocalTestCaseContainerParserProvider parserProvider,
            LocalTestCaseProcessing.ILocalTestCaseTaskFactory localTestCaseTaskFactory,
            PostSynchronizationPlaceholderTask postSynchronizationPlaceholder)
        {
            _sourceFile = sourceFile;
            _localTestCaseSynchronizationPlaceholder = localTestCaseSynchronizationPlaceholder;
            _parserProvider = parserProvider;
            _localTestCaseTaskFactory = localTestCaseTaskFactory;
            _postSynchronizationPlaceholder = postSynchronizationPlaceholder;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            // The header is only written if Perform is called on this delayed event, so every skip
            // path can cancel it and print nothing.
            using var headerTrace = context.Tracer.AsBelroDorTracer().AddDelayedTraceEvent(t => t.TraceTaskStartMessage(this, $"Processing {context.Tracer.GetPathForTrace(_sourceFile)}..."));

            try
            {
                if (IsFileSkipped(context, out var becauseOutOfScope))
                {
                    HandleSkippedContainer(context, headerTrace, becauseOutOfScope);

                    return TaskResult.Skipped;
                }

                // Stores the parsed container on context.LocalTestCaseContainer, which everything
                // after the try block reads.
                ParseLocalTestCaseContainer(context);
            }
            catch (BelroDorSkipException skipEx)
            {
                // Raised by ParseLocalTestCaseContainer when no container was produced for the
                // file.
                context.Tracer.TraceTaskDoneMessage(this, skipEx.SkipMessage);

                return TaskResult.Skipped;
            }
            catch (BelroDorException ex)
            {
                // Wraps the failure with the file path and records it in the summary.
                // FailedAndContinue lets the remaining files still be processed.
                var invalidSourceException = new BelroDorException(
                    ErrorCode.InvalidLocalTestSourceFile,
                    $"Invalid local test source file '{_sourceFile.ProjectRelativePath}'",
                    ex);

                context.Tracer.TraceTaskDoneWithError(this, "Failed.", invalidSourceException);
                context.SummaryAggregator.RegisterLocalTestCaseProcessingFailure(
                    new TraceErrorItem(
                        invalidSourceException.Message,
                        invalidSourceException,
                        invalidSourceException.GetErrorId()));
                return TaskResult.FailedAndContinue;
            }

            var testCases = context.LocalTestCaseContainer.LocalTestCases;

            // Materialized because GetLocalRequirements is a lazy iterator and the result is used
            // several times.
            var localRequirements = GetLocalRequirements(context).ToArray();
            var hasRequirements = localRequirements.Any();

            if(!testCases.Any() && !hasRequirements)
            {
                context.Tracer.TraceTaskDoneMessage(this, "The file does not contain tests => skipped.");
                return TaskResult.Skipped;
            }

            var limit = context.LicenseScenarioLimit;

            // The budget left under the license limit. It is passed by ref into each task creation
            // and drops by one per in-scope test.
            int remainingFromLimit = limit - context.SummaryAggregator.LocalTestCasesCountingForLimit;

            // ToArray runs the Select once and in order, so the ref decrements happen here and are
            // not repeated by later enumeration.
            var testCaseSynchronizationTasks = testCases
                .Select(localTestCase => CreateLocalTestCaseSynchronizationTask(localTestCase, context.LocalTestCaseContainer, context, ref remainingFromLimit))
                .ToArray();

            var allOutOfScope = testCaseSynchronizationTasks.OfType<OutOfScopeLocalTestCaseTask>().Count();
            var allSkipped = testCaseSynchronizationTasks.OfType<SkippedLocalTestCaseTask>().Count();

            // True only when every test is out of scope, which also holds when the file has no
            // tests but does have requirements.
            var nothingToDo = testCaseSynchronizationTasks.Length == allOutOfScope;

            var inScopeCount1 = testCaseSynchronizationTasks.Length - allOutOfScope - allSkipped;
            var noneInScope = inScopeCount1 <= 0;

            // Example: 5 tests, 2 out of scope and 3 filtered gives nothingToDo false and
            // noneInScope true. With CanSkipContainersOnFilter the container is skipped; without
            // it, it proceeds silently. Requirements always prevent the skip.
            var skipContainer = (context.Settings.AsSyncSettings().CanSkipContainersOnFilter ? noneInScope : nothingToDo) && !hasRequirements;

            // && binds tighter than ||, so this prints when the container proceeds with in-scope
            // tests, or always when verbose.
            if (!skipContainer && !noneInScope || context.Tracer.IsVerbose)
            {
                var outOfScopeInfo = allOutOfScope > 0 ? $", {allOutOfScope} of them out-of-scope" : "";
                context.Tracer.TraceTaskMessage(this, $"Loaded {testCases.Length} tests{outOfScopeInfo}.");
            }

            if(skipContainer)
            {
                // Passes nothingToDo, so the container counts as out of scope only when all of its
                // tests are.
                HandleSkippedContainer(context, headerTrace, nothingToDo);
                return TaskResult.Skipped;
            }

            if(noneInScope && !context.Tracer.IsVerbose)
            {
                var skippedInfo = allOutOfScope > 0 ? $"all of them are out-of-scope ({allOutOfScope}) or filtered out ({allSkipped})" : $"all of them are filtered out";
                context.Tracer.TraceTaskDoneMessage(this, $"Loaded {testCases.Length} tests, {skippedInfo} => skipped.");
                foreach (var silentTask in testCaseSynchronizationTasks.OfType<SkippedLocalTestCaseTask>())
                {
                    // The filtered tasks are still queued below but produce no output of their
                    // own.
                    silentTask.Silent = true;
                }
            }

            // Filtered tests count toward the limit as well as in-scope ones. Example: limit 100,
            // 95 already counted, 4 in scope and 2 filtered gives 101, which is over the limit, so
            // the whole run stops.
            if (context.SummaryAggregator.LocalTestCasesCountingForLimit + inScopeCount1 + allSkipped > limit)
            {
                context.SummaryAggregator.OverLicenseLimitError(context.LicenseType, context.Tracer, this);
                return TaskResult.FailedAndQuit;
            }

            // prepare for processing

            if (!noneInScope || context.Tracer.IsVerbose)
            {
                // Writes the header only when tests will be reported or tracing is verbose.
                headerTrace.Perform(context.Tracer);
            }

            headerTrace.Cancel(); // no need to display this so late

            // Runs before the test tasks are queued. Since both are inserted before the same
            // placeholder, requirement tasks end up ahead of the tests in the queue.
            HandleLocalRequirements(localRequirements, context);

            if (!noneInScope || context.Tracer.IsVerbose)
            {
                context.TaskQueue.EnqueueTaskBefore(_localTestCaseSynchronizationPlaceholder,
                    new DisplayHeadingTask(_localTestCaseTaskFactory.ProcessMethodLabel + " tests...", 1));
            }
            // All tasks are queued, including out-of-scope and filtered ones, which handle their
            // own reporting.
            context.TaskQueue.EnqueueTasksBefore(_localTestCaseSynchronizationPlaceholder,
                testCaseSynchronizationTasks);

            return TaskResult.Completed;
        }

        private IEnumerable<ILocalRequirement> GetLocalRequirements(SynchronizationContext context)
        {
            // Only containers that implement the V5 interface carry requirements; others, or a
            // null list, yield none.
            if (context.LocalTestCaseContainer is ILocalTestCaseContainerV5 localTestCaseContainerV5
                && localTestCaseContainerV5.LocalRequirements != null)
            {
                foreach (var localRequirement in localTestCaseContainerV5.LocalRequirements)
                {
                    yield return localRequirement;
                }
            }
        }

        /// <summary>
        /// Handles requirements by queuing them to be processed after all local test cases are processed as they may refer them via links, etc.
        /// </summary>
        /// <param name="localRequirements">local requirement array</param>
        /// <param name="context">current sync context</param>
        private void HandleLocalRequirements(ILocalRequirement[] localRequirements, SynchronizationContext context)
        {
            // Returns early so no "requirements" heading is queued for a file without
            // requirements.
            if(localRequirements.Length == 0)
            {
                return;
            }

            // Each requirement task receives a callback. Any post-sync task it hands back is
            // queued before the post-synchronization placeholder, so it runs after all local test
            // cases.
            var localRequirementTasks = localRequirements.Select(localRequirement =>
                CreateLocalRequirementSynchronizationTask(
                        localRequirement,
                        context.LocalTestCaseContainer,
                        context,
                    queuePostSyncTask: /* processed after deferred processing heading */
                        postSyncTask =>
                        {
                            // The shared heading is inserted only the first time, ahead of the
                            // first deferred task.
                            if (!context.TaskQueue.ContainsTask(DeferredProcessingHeadingTask)) // enqueue if missing
                                context.TaskQueue.EnqueueTaskBefore(this._postSynchronizationPlaceholder,
                                    DeferredProcessingHeadingTask);

                            context.TaskQueue.EnqueueTaskBefore(this._postSynchronizationPlaceholder,
                                postSyncTask);
                        }))
                .Where(task => task != null)
                .ToArray();

            if (localRequirementTasks.Any())
            {
                context.TaskQueue.EnqueueTaskBefore(_localTestCaseSynchronizationPlaceholder,
                    new DisplayHeadingTask(_localTestCaseTaskFactory.ProcessMethodLabel + " requirements...", 1));
                context.TaskQueue.EnqueueTasksBefore(_localTestCaseSynchronizationPlaceholder,
                    localRequirementTasks);
            }
        }

        /// <summary>
        /// Writes a message only when verbose, and always cancels the pending header. It then bumps
        /// exactly one of the two container counters by reason.
        /// </summary>
        private void HandleSkippedContainer(SynchronizationContext context, DelayedTraceEvent headerTrace, bool becauseOutOfScope)
        {
            if (context.Tracer.IsVerbose)
            {
                var skipReason = becauseOutOfScope ? "Out-of-scope" : "Filtered out";
                context.Tracer.TraceTaskDoneMessage(this, $"{skipReason} => skipped.");
            }

            headerTrace.Cancel();

            if (becauseOutOfScope)
            {
                context.SummaryAggregator.IncrementOutOfScopeContainer();
            }
            else
            {
                context.SummaryAggregator.IncrementSkippedContainer();
            }
        }

        /// <summary>
        /// Called before parsing, so only the file itself is known. A scope expression, when set,
        /// decides alone and marks the reason as out of scope. Otherwise the filter is used only
        /// when CanSkipContainersOnFilter is on. Only a definite True skips; any other partial
        /// result keeps the file.
        /// </summary>
        private bool IsFileSkipped(SynchronizationContext context, out bool becauseOutOfScope)
        {
            becauseOutOfScope = false;
            var settings = context.Settings.AsSyncSettings();

            var sourceFileScope = settings.SourceFileScope;
            if (sourceFileScope != null)
            {
                var result = sourceFileScope.EvaluatePartial(new SourceFileOnlyInput(_sourceFile));
                becauseOutOfScope = true;
                return result == PartialBoolean.True;
            }

            if (!settings.CanSkipContainersOnFilter)
            {
                return false;
            }

            var sourceFileFilter = settings.SourceFileFilter;
            return sourceFileFilter != null && sourceFileFilter.EvaluatePartial(new SourceFileOnlyInput(_sourceFile)) == PartialBoolean.True;
        }

        /// <summary>
        /// Tags and Name are null because the file has not been parsed, which is why callers use
        /// EvaluatePartial.
        /// </summary>
        private class SourceFileOnlyInput : ILocalTestCaseExpressionInput
        {
            public ISourceFile SourceFile { get; }
            public IEnumerable<string> Tags => null;
            public string Name => null;

            public SourceFileOnlyInput(ISourceFile sourceFile)
            {
                SourceFile = sourceFile;
            }
        }

        private IBelroDorTask CreateLocalTestCaseSynchronizationTask(ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, SynchronizationContext context, ref int remaining)
        {
            // In evaluation mode an exhausted budget does not stop the run; the test still gets a
            // task, built with this flag set.
            var evaluationOverLimitSkipped = context.Settings.Configuration.ToolSettings.EvaluationMode && remaining <= 0;

            if(evaluationOverLimitSkipped)
            {
                var result = context.SummaryAggregator.IncrementEvaluationOverLimitSkipped();

                // The counter's return value is checked for 1, so telemetry and the warning fire
                // only for the first over-limit test.
                if (result == 1)
                {
                    var licenseScenarioLimit = context.LicenseScenarioLimit;
                    TelemetryServiceEvents.TrackLocalTestCaseLimitHit(TelemetryService.Instance,
                        licenseScenarioLimit);
                    context.Tracer.TraceWarning(WarningCode.EvaluationModeScenarioLimitReached, $"You have reached the scenario limit {licenseScenarioLimit} of your license, but 'evaluation mode' is enabled, so all remaining scenarios will be skipped but the synchronization process will complete. " +
                                                                   "Please check plans at https://plans.example/product or contact sales@vendor.example to obtain a time-limited fully functional evaluation license.");
                }
            }

            var syncContext = CreateTestCaseSyncContext(localTestCase, localTestCaseContainer, context, evaluationOverLimitSkipped);

            var task = _localTestCaseTaskFactory.CreateLocalTestCaseSynchronizationTask(syncContext);

            // Example: with remaining 1, the first in-scope test takes it to 0, and every later
            // test in evaluation mode is flagged over the limit. Out-of-scope and already-flagged
            // tests never consume budget.
            if (!(task is OutOfScopeLocalTestCaseTask) && !evaluationOverLimitSkipped)
            {
                remaining--;
            }

            // Only tasks that are not excluded scenarios add to this count.
            if (!(task is IExcludedScenarioTask))
            {
                context.SummaryAggregator.IncrementNotExcludedLocalTestCases();
            }

            return task;
        }

        private IBelroDorTask CreateLocalRequirementSynchronizationTask(ILocalRequirement localRequirement, ILocalTestCaseContainer localTestCaseContainer, SynchronizationContext context, Action<IBelroDorTask> queuePostSyncTask)
        {
            // Requirements are never flagged as over the limit and do not touch the scenario
            // budget.
            var syncContext = CreateTestCaseSyncContext(localRequirement, localTestCaseContainer, context, false);
            syncContext.RequirementSynchronization = localRequirement.RequirementSynchronization;

            return _localTestCaseTaskFactory.CreateLocalRequirementSynchronizationTask(syncContext, queuePostSyncTask);
        }

        private TestCaseSyncContext CreateTestCaseSyncContext(ILocalTestCase localTestCase,
            ILocalTestCaseContainer localTestCaseContainer, SynchronizationContext context,
            bool evaluationOverLimitSkipped)
        {
            Term targetType;
            // A requirement targets the work item type named by its synchronization spec;
            // everything else targets a test case.
            if (localTestCase is ILocalRequirement localRequirement)
            {
                targetType = new Term(localRequirement.RequirementSynchronization.TargetType);
            }
            else
            {
                targetType = Terms.TestCase;
            }

            var syncContext = new TestCaseSyncContext(localTestCase,
                localTestCaseContainer,
                context,
                evaluationOverLimitSkipped,
                targetType);

            return syncContext;
        }

        private void ParseLocalTestCaseContainer(SynchronizationContext context)
        {
            var localTestCaseContainerParseArgs = new LocalTestCaseContainerParseArgs(context.BddProject, _sourceFile, context);
            // The provider picks a parser for these args; a null parse result means the file is
            // not a test container.
            var parser = _parserProvider
                .GetService(localTestCaseContainerParseArgs)
                .Parse(localTestCaseContainerParseArgs);

            if (parser == null)
            {
                throw new BelroDorSkipException("The file is not a test container => skipped.");
            }

            context.LocalTestCaseContainer = parser;
        }
    }
}

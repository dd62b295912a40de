/*
 * Runs one scenario as a task. Perform calls the subclass's Initialize and, only if it returns
 * true, Synchronize, then records the outcome in the summary counters. An exception thrown by
 * either step selects the result, and a retry makes the factory build a fresh task from the same
 * TestCaseSyncContext and queue it first. The helpers serve subclasses: registering the test case
 * with the static suite, applying queued source-file edits through the container's updater,
 * re-parsing the edited file, and flushing the updater unless dry-run is on. _isScenarioUpToDate
 * is per-run state that TraceUpToDate sets and the synchronized count reads.
 */
using System;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    /// <summary>
    /// Base class for feature and scenario-related task that contains helper methods
    /// </summary>
    [BelroDorTask(level: 4)]
    public abstract class ScenarioTaskBase : BelroDorTaskBase
    {
        /// <summary>
        /// The same instance is handed to the factory on retry, so changes a task makes to it, such
        /// as ShouldLinkToBranch, carry over to the replacement task.
        /// </summary>
        protected readonly TestCaseSyncContext TestCaseSyncContext;
        protected readonly ILocalTestCaseTaskFactory LocalTestCaseTaskFactory;
        /// <summary>
        /// Reported with the synchronized count; each subclass supplies its value through the
        /// constructor.
        /// </summary>
        protected ScenarioAction _scenarioAction;
        protected bool _isScenarioUpToDate = false;

        protected ILocalTestCaseContainer LocalTestCaseContainer => TestCaseSyncContext.LocalTestCaseContainer;
        protected ILocalTestCase LocalTestCase => TestCaseSyncContext.LocalTestCase;

        protected ScenarioTaskBase(TestCaseSyncContext testCaseSyncContext, ILocalTestCaseTaskFactory localTestCaseTaskFactory, ScenarioAction scenarioAction)
        {
            TestCaseSyncContext = testCaseSyncContext;
            LocalTestCaseTaskFactory = localTestCaseTaskFactory;
            _scenarioAction = scenarioAction;
        }

        /// <summary>
        /// Maps each outcome to a summary counter and a task result. The catch order matters: the
        /// three conflict exceptions derive from BelroDorException, so they must come before the
        /// general handler.
        /// </summary>
        public override TaskResult Perform(SynchronizationContext context)
        {
            // Reset at the start of every run so that an up-to-date flag from an earlier run of
            // this instance does not affect the count.
            _isScenarioUpToDate = false;

            try
            {
                if (!Initialize(context))
                {
                    // Initialize returning false is a deliberate skip, counted as skipped rather
                    // than failed.
                    IncrementSkippedScenarios(context);
                    return TaskResult.Skipped;
                }

                Synchronize(context);
                IncrementSynchronizedScenarios(context);
                return TaskResult.Completed;
            }
            catch (SkipFromConflictException ex)
            {
                IncrementSkippedScenarios(context);
                // SkipMessage is "Skipped." unless the exception was built with a message.
                context.Tracer.TraceTaskDoneMessage(this, ex.SkipMessage, TraceHighlight.Warning);
                return TaskResult.Skipped;
            }
            catch (QuitFromConflictException)
            {
                // Unlike the general handler below, this ends the run, and only a short message is
                // traced, without the exception.
                context.SummaryAggregator.IncrementFailed();
                context.Tracer.TraceTaskDoneMessage(this, "Synchronization cancelled.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }
            catch (RetryScenarioSynchronizationException)
            {
                context.Tracer.LogVerbose("Retrying synchronization...");
                //the overrides may create new tasks or new task implementation based on the new context
                var newTask = LocalTestCaseTaskFactory.CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext);
                context.TaskQueue.EnqueueTasksToFront(newTask);
                // No counter is touched here, so the retried scenario is counted only once, by the
                // replacement task.
                return TaskResult.Skipped;
            }
            catch (BelroDorException ex)
            {
                // FailedAndContinue lets the remaining scenarios run. Exceptions that do not
                // derive from BelroDorException are not caught and leave Perform.
                context.SummaryAggregator.IncrementFailed();
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndContinue;
            }
        }

        protected abstract void Synchronize(SynchronizationContext context);
        protected abstract bool Initialize(SynchronizationContext context);


        /// <summary>
        /// Has effect on the count only when called inside Synchronize, because Perform reads the
        /// flag just after Synchronize returns.
        /// </summary>
        protected virtual void TraceUpToDate(SynchronizationContext context, string message)
        {
            _isScenarioUpToDate = true;
            context.Tracer.TraceTaskDoneMessage(this, message, TraceHighlight.Warning);
        }

        protected virtual void IncrementSkippedScenarios(SynchronizationContext context)
        {
            context.SummaryAggregator.IncrementSkipped();
        }

        protected void IncrementSynchronizedScenarios(SynchronizationContext context)
        {
            // The number of tests in the scenario, the up-to-date flag and the action are all
            // passed, so one scenario can add more than one test to the totals.
            context.SummaryAggregator.IncrementSynchronized(LocalTestCase.TestCount, _isScenarioUpToDate, _scenarioAction);
        }

        protected void RegisterTestCaseToTestSuite(SynchronizationContext context)
        {
            // Without a static suite synchronizer in the context, registration is skipped without
            // notice.
            if (context.StaticTestSuiteSynchronizer != null)
            {
                context.StaticTestSuiteSynchronizer.AddTestCase(TestCaseSyncContext.TestCaseSynchronizer);
                context.Tracer.LogVerbose($"Test case {TestCaseSyncContext.TestCaseSynchronizer.Id} registered to test suite");
            }
        }

        protected void UpdateLocalTestCaseContainerWithActions(SynchronizationContext context)
        {
            // Actions run in list order. If one throws, the rest do not run, and edits already
            // applied remain in the updater unflushed.
            TestCaseSyncContext.LocalTestCaseContainerUpdateActions.ForEach(item =>
            {
                context.Tracer.LogVerbose("Executing source file update: " + item.label);
                UpdateLocalTestCaseContainer(context, item.updateAction);
            });
        }

        /// <summary>
        /// Returns whether the updater holds unsaved changes after the action. A missing updater or
        /// a NotSupportedException is turned into a BelroDorException, so the scenario is reported
        /// as failed and does not abort the run.
        /// </summary>
        protected bool UpdateLocalTestCaseContainer(SynchronizationContext context, Action<ILocalTestCaseContainerUpdater> updateAction)
        {
            if (updateAction == null) throw new ArgumentNullException(nameof(updateAction));

            var updater = context.LocalTestCaseContainer?.Updater;
            if (updater == null)
                throw new BelroDorException($"The current local test case container does not support operations that would change the source file.");

            try
            {
                updateAction(updater);
            }
            catch (NotSupportedException)
            {
                throw new BelroDorException($"The current local test case container does not support this source file change operation.");
            }

            return updater.IsDirty;
        }

        protected void CheckLocalTestCaseContainer(
            SynchronizationContext context, 
            LocalTestCaseContainerParserProvider parserProvider, 
            Func<BelroDorException, LocalTestCaseContainerParseArgs, bool> handleError)
        {
            // With this setting the edited file is not re-parsed at all.
            if (context.Settings.Configuration.ToolSettings.SkipVerifyingUpdatedSourceFiles)
            {
                context.Tracer.LogVerbose($"Skip verifying updated source file.");
                return;
            }

            context.Tracer.LogVerbose($"Verifying updated source file...");

            // The container's whole source file is parsed, not only the edited parts.
            var parseArgs = new LocalTestCaseContainerParseArgs(context.BddProject, context.LocalTestCaseContainer.SourceFile, context);
            try
            {
                var parser = parserProvider.GetService(parseArgs, true);
                parser.Parse(parseArgs);
            }
            catch (BelroDorException ex)
            {
                // handleError decides: true swallows the parse error, false rethrows it with its
                // original stack trace.
                if (!handleError(ex, parseArgs))
                {
                    throw;
                }
            }
        }

        protected void FlushLocalTestCaseContainerUpdater(SynchronizationContext context)
        {
            // Nothing is written when the updater holds no pending change.
            if (!context.LocalTestCaseContainer.Updater.IsDirty)
                return;

            // In dry-run mode the changes stay pending in the updater and are never written.
            if (context.Settings.IsDryRun)
            {
                context.Tracer.TraceInformation(
                    "Skip updating local test case container (feature file) because dry-run mode is enabled.");
                return;
            }

            // The result of Flush is stored on the context as LocalTestCaseContainerUpdated.
            context.LocalTestCaseContainerUpdated = context.LocalTestCaseContainer.Updater.Flush();
        }
    }
}

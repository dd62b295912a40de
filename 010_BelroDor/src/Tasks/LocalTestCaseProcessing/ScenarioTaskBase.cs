/*
 * Base for tasks that process one local scenario. Perform resets the up-to-date flag and calls
 * Initialize; when that returns true it calls Synchronize, and the outcome is recorded in the
 * summary aggregator. Exceptions decide the task result: skip exceptions count as skipped,
 * QuitFromConflictException stops the whole run, RetryScenarioSynchronizationException enqueues a
 * fresh task as the next one, and other BelroDorExceptions count as a failure and let the queue
 * continue. Helpers let subclasses edit the local test case container through its updater,
 * re-parse the updated source to verify it, and flush changes unless dry-run is on.
 */
using System;
using System.Linq;
using Gherkin.Ast;
using BelroDor.Configuration;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    [BelroDorTask(4)]
    public abstract class ScenarioTaskBase : BelroDorTaskBase
    {
        protected readonly TestCaseSyncContext TestCaseSyncContext;
        protected readonly ILocalTestCaseTaskFactory LocalTestCaseTaskFactory;

        /// <summary>
        /// The action is reported to the aggregator as the kind of change made; the flag is set
        /// only by TraceUpToDate.
        /// </summary>
        protected ScenarioAction _scenarioAction;
        protected bool _isScenarioUpToDate;

        protected ILocalTestCaseContainer LocalTestCaseContainer => TestCaseSyncContext.LocalTestCaseContainer;
        protected ILocalTestCase LocalTestCase => TestCaseSyncContext.LocalTestCase;

        protected ScenarioTaskBase(TestCaseSyncContext testCaseSyncContext, ILocalTestCaseTaskFactory localTestCaseTaskFactory, ScenarioAction scenarioAction)
        {
            TestCaseSyncContext = testCaseSyncContext;
            LocalTestCaseTaskFactory = localTestCaseTaskFactory;
            _scenarioAction = scenarioAction;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            // Reset on each run, so a task that runs again does not carry an earlier up-to-date
            // result.
            _isScenarioUpToDate = false;
            try
            {
                // A false result counts as skipped without calling Synchronize;
                // SkippedLocalTestCaseTask relies on this.
                if (!Initialize(context))
                {
                    IncrementSkippedScenarios(context);
                    return TaskResult.Skipped;
                }

                Synchronize(context);
                IncrementSynchronizedScenarios(context);
                return TaskResult.Completed;
            }
            catch (BelroDorSkipException ex)
            {
                IncrementSkippedScenarios(context);
                context.Tracer.TraceTaskDoneMessage(this, ex.SkipMessage, TraceHighlight.Subtle);
                return TaskResult.Skipped;
            }
            catch (QuitFromConflictException)
            {
                context.SummaryAggregator.IncrementFailed();
                context.Tracer.TraceTaskDoneWithSummaryError(this, "Synchronization cancelled.");
                return TaskResult.FailedAndQuit;
            }
            catch (RetryScenarioSynchronizationException)
            {
                // A false result from IncrementRetry means the retry limit is reached, so the
                // scenario counts as failed instead.
                if (!context.SummaryAggregator.IncrementRetry())
                {
                    context.SummaryAggregator.IncrementFailed();
                    context.Tracer.TraceTaskDoneWithSummaryError(this, "Maximum retry attempt reached.");
                    return TaskResult.FailedAndContinue;
                }

                context.Tracer.LogVerbose("Retrying synchronization...");
                // The new task is built from the same context, so flags a handler set on it, such
                // as ShouldLinkToBranch, steer the retry; this task reports Skipped without
                // raising the skipped counter.
                var task = LocalTestCaseTaskFactory.CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext);
                context.TaskQueue.EnqueueTasksAsNext(task);
                return TaskResult.Skipped;
            }
            catch (BelroDorException ex)
            {
                context.SummaryAggregator.IncrementFailed();
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                context.SummaryAggregator.RegisterLocalTestCaseProcessingFailure(new TraceErrorItem(ex.Message, ex, ex.GetErrorId()));
                return TaskResult.FailedAndContinue;
            }
        }

        protected abstract void Synchronize(SynchronizationContext context);

        /// <summary>
        /// Subclasses call this instead of a summary trace so the aggregator counts the scenario as
        /// unchanged.
        /// </summary>
        protected virtual void TraceUpToDate(SynchronizationContext context, string message)
        {
            _isScenarioUpToDate = true;
            context.Tracer.TraceTaskDoneMessage(this, message, TraceHighlight.Subtle);
        }

        protected abstract bool Initialize(SynchronizationContext context);

        protected virtual void IncrementSkippedScenarios(SynchronizationContext context)
        {
            context.SummaryAggregator.IncrementSkipped();
        }

        protected void IncrementSynchronizedScenarios(SynchronizationContext context)
        {
            // The scenario's test count and up-to-date flag are passed so the aggregator can tell
            // updated items from unchanged ones.
            context.SummaryAggregator.IncrementSynchronized(LocalTestCase.TestCount, _isScenarioUpToDate, _scenarioAction, TestCaseSyncContext.TestCaseIdentifier);
        }

        protected void RegisterTestCaseToRemoteScope(SynchronizationContext context)
        {
            context.RemoteScopeManager.AddTestCase(TestCaseSyncContext.TestCaseSynchronizer, TestCaseSyncContext);
        }

        /// <summary>
        /// Actions run in list order; an exception from one propagates out of ForEach and the later
        /// actions do not run.
        /// </summary>
        protected void UpdateLocalTestCaseContainerWithActions(SynchronizationContext context)
        {
            // actions from linking test and requirements
            TestCaseSyncContext.LocalTestCaseContainerUpdateActions.ForEach((item) =>
            {
                context.Tracer.LogVerbose($"Executing source file update: {item.Label} ({context.LocalTestCaseContainer?.SourceFile?.ProjectRelativePath})");
                UpdateLocalTestCaseContainer(context, item.Action);
            });
        }

        /// <summary>
        /// Performs the specified <paramref name="updateAction" /> that may modify the local test case container.
        /// </summary>
        /// <param name="context">The synchronization context.</param>
        /// <param name="updateAction">The update action to performed on the local test case container updater.</param>
        /// <returns>Flag if the local test case container has been updated (in memory).</returns>
        protected bool UpdateLocalTestCaseContainer(SynchronizationContext context, Action<ILocalTestCaseContainerUpdater> updateAction)
        {
            if (updateAction == null)
            {
                throw new ArgumentNullException(nameof(updateAction));
            }

            var updater = context.LocalTestCaseContainer?.Updater;
            if (updater == null)
            {
                throw new BelroDorException(ErrorCode.PushLocalTestCaseContainerReadOnly,
                    "The current local test case container does not support operations that would change the source file.");
            }

            // Both an updater's NotSupportedException and an InvalidResultType BelroDorException
            // are rewrapped under the same OperationNotSupported code; the second keeps the
            // original as its inner exception.
            try
            {
                updateAction(updater);
            }
            catch (NotSupportedException)
            {
                throw new BelroDorException(ErrorCode.PushLocalTestCaseContainerOperationNotSupported,
                    "The current local test case container does not support this source file change operation.");
            }
            catch (BelroDorException ex) when (ex.ErrorCode == ErrorCode.InvalidResultType)
            {
                throw new BelroDorException(ErrorCode.PushLocalTestCaseContainerOperationNotSupported,
                    "The current local test case container does not support this source file change operation.", ex);
            }

            // Changes stay in memory until FlushLocalTestCaseContainerUpdater is called.
            return updater.IsDirty;
        }

        /// <summary>
        /// Skipped entirely by the SkipVerifyingUpdatedSourceFiles setting. Parser skip exceptions
        /// are ignored, and for other parse errors handleError decides: true swallows the error and
        /// false rethrows it.
        /// </summary>
        protected void CheckLocalTestCaseContainer(SynchronizationContext context, LocalTestCaseContainerParserProvider parserProvider, Func<BelroDorException, LocalTestCaseContainerParseArgs, bool> handleError)
        {
            if (context.Settings.Configuration.ToolSettings.SkipVerifyingUpdatedSourceFiles)
            {
                context.Tracer.LogVerbose("Skip verifying updated source file.");
                return;
            }

            context.Tracer.LogVerbose("Verifying updated source file...");

            var args = new LocalTestCaseContainerParseArgs(context.BddProject, context.LocalTestCaseContainer.SourceFile, context);
            try
            {
                // parse source file again to check for consistency
                parserProvider.GetService(args, true).Parse(args);
            }
            catch (BelroDorSkipException)
            {
            }
            catch (BelroDorException ex)
            {
                if (!handleError(ex, args))
                {
                    throw;
                }
            }
        }

        protected void FlushLocalTestCaseContainerUpdater(SynchronizationContext context)
        {
            // Expects the container to have an updater; unlike UpdateLocalTestCaseContainer, there
            // is no null check here.
            if (!context.LocalTestCaseContainer.Updater.IsDirty)
            {
                return;
            }

            if (context.Settings.IsDryRun)
            {
                context.Tracer.TraceInformation("Skip updating local test case container (feature file) because dry-run mode is enabled.");
                return;
            }

            // The Flush result is stored on the context; dry-run and a clean updater both leave it
            // unchanged.
            context.LocalTestCaseContainerUpdated = context.LocalTestCaseContainer.Updater.Flush();
        }
    }
}

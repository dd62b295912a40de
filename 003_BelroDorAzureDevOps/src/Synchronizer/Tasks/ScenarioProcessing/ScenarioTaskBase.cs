/*
 * Runs one scenario through a fixed pattern: Initialize, then Synchronize, then update the summary
 * counts. The pattern turns conflict and failure exceptions into task results. A retry exception
 * makes the factory build a new task for the same scenario context. That task is queued at the
 * front, so it runs next, and the current task reports Skipped without counting anything.
 * Subclasses supply Initialize and Synchronize; returning false from Initialize skips the scenario
 * without calling Synchronize.
 */
using System;
using System.Linq;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    [BelroDorTask(4)]
    public abstract class ScenarioTaskBase : BelroDorTaskBase
    {
        protected readonly ScenarioSyncContext ScenarioSyncContext;
        protected readonly IScenarioTaskFactory ScenarioTaskFactory;

        protected Scenario Scenario => ScenarioSyncContext.Scenario;
        protected Feature Feature => ScenarioSyncContext.Feature;

        protected ScenarioTaskBase(ScenarioSyncContext scenarioSyncContext, IScenarioTaskFactory scenarioTaskFactory)
        {
            ScenarioSyncContext = scenarioSyncContext;
            ScenarioTaskFactory = scenarioTaskFactory;
        }

        /// <summary>
        /// The three specific exceptions derive from BelroDorException, so their catches must stay
        /// ahead of the general one. Otherwise conflicts and retries would be reported as ordinary
        /// failures.
        /// </summary>
        public override TaskResult Perform(SynchronizationContext context)
        {
            try
            {
                if (!Initialize(context))
                {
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
                context.Tracer.TraceTaskDoneMessage(this, ex.SkipMessage, TraceHighlight.Skipped);
                return TaskResult.Skipped;
            }
            catch (QuitFromConflictException)
            {
                context.SummaryAggregator.IncrementFailed();
                context.Tracer.TraceTaskDoneMessage(this, "Synchronization cancelled.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }
            catch (RetryScenarioSynchronizationException)
            {
                context.Tracer.LogDebug("Retrying synchronization...");
                // The factory sees the current context, including any flag set before the throw,
                // so it may return a different kind of task than this one.
                var taskUpdate = ScenarioTaskFactory.CreateScenarioSynchronizationTask(ScenarioSyncContext);
                context.TaskQueue.EnqueueTasksToFront(taskUpdate);
                // No summary counter is touched here; the requeued task does the counting.
                return TaskResult.Skipped;
            }
            catch (BelroDorException e)
            {
                context.SummaryAggregator.IncrementFailed();
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, e);
                return TaskResult.FailedAndContinue;
            }
        }

        protected abstract void Synchronize(SynchronizationContext context);

        protected abstract bool Initialize(SynchronizationContext context);

        /// <summary>
        /// Virtual so that a subclass can change how skipped scenarios are counted.
        /// </summary>
        protected virtual void IncrementSkippedScenarios(SynchronizationContext context)
        {
            context.SummaryAggregator.IncrementSkipped();
        }

        protected void IncrementSynchronizedScenarios(SynchronizationContext context)
        {
            // An outline counts one per example row across all of its Examples tables. For
            // example, tables with 3 and 2 rows count 5. A plain scenario counts 1.
            var count = Scenario is ScenarioOutline outline ? outline.Examples.SelectMany(e => e.TableBody).Count() : 1;
            context.SummaryAggregator.IncrementSynchronized(count);
        }

        protected void RegisterTestCaseToTestSuite(SynchronizationContext context)
        {
            // Without a static test suite synchronizer this does nothing.
            if (context.StaticTestSuiteSynchronizer != null)
            {
                context.StaticTestSuiteSynchronizer.AddTestCase(ScenarioSyncContext.TestCaseSynchronizer);
                context.Tracer.LogDebug($"Test case {ScenarioSyncContext.TestCaseSynchronizer.Id} registered to test suite");
            }
        }
    }
}

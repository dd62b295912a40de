using System;
using System.Linq;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using TechTalk.SpecFlow.Parser;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Runs one scenario through Initialize, then Synchronize, and turns the outcome or exception
    /// into a task result and summary counts.
    /// </summary>
    [BelroDorTask(BelroDorTaskKnownConcurrencyModes.Isolated)]
    public abstract class ScenarioDefinitionTaskBase : BelroDorTaskBase
    {
        protected readonly ScenarioDefinitionContext _scenarioDefinitionContext;
        protected readonly IScenarioDefinitionTaskFactory _scenarioDefinitionTaskFactory;
        protected ScenarioDefinition ScenarioDefinition => _scenarioDefinitionContext.ScenarioDefinition;
        protected SpecFlowFeature Feature => _scenarioDefinitionContext.Feature;

        protected ScenarioDefinitionTaskBase(ScenarioDefinitionContext scenarioDefinitionContext, IScenarioDefinitionTaskFactory scenarioDefinitionTaskFactory)
        {
            _scenarioDefinitionContext = scenarioDefinitionContext;
            _scenarioDefinitionTaskFactory = scenarioDefinitionTaskFactory;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            try
            {
                // False from Initialize means skipped, and Synchronize is not called.
                if (!Initialize(context))
                {
                    IncrementSkippedScenarios(context);
                    return TaskResult.Skipped;
                }

                Synchronize(context);
                IncrementSynchronizedScenarios(context);
                return TaskResult.Completed;
            }
            catch (SkipFromConflictException skipException)
            {
                IncrementSkippedScenarios(context);
                context.Tracer.TraceTaskDoneMessage(this, skipException.SkipMessage, TraceHighlight.Skipped);
                return TaskResult.Skipped;
            }
            catch (QuitFromConflictException)
            {
                context.SummaryAggregator.IncrementFailed();
                context.Tracer.TraceTaskDoneMessage(this, "Synchronization cancelled.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }
            catch (RetryScenarioDefinitionSynchronizationException)
            {
                context.Tracer.LogDebug("Retrying synchronization...");
                // A fresh task is made from the same context, so flags set before the throw, such
                // as ShouldLinkToBranch, steer the factory's choice; it runs next, ahead of the
                // queue.
                var createScenarioSynchronizationTask = _scenarioDefinitionTaskFactory.CreateScenarioSynchronizationTask(_scenarioDefinitionContext);
                context.TaskQueue.EnqueueTasksToFront(createScenarioSynchronizationTask);
                // Counted in neither total here; the requeued task counts the outcome.
                return TaskResult.Skipped;
            }
            catch (BelroDorException syncEx)
            {
                context.SummaryAggregator.IncrementFailed();
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, syncEx);
                return TaskResult.FailedAndContinue;
            }
        }

        protected virtual void IncrementSkippedScenarios(SynchronizationContext context)
        {
            context.SummaryAggregator.IncrementSkipped();
        }
        
        /// <summary>
        /// Plain scenarios count 1; an outline counts one per example row, e.g. two Examples tables
        /// of 3 and 2 rows count 5.
        /// </summary>
        protected void IncrementSynchronizedScenarios(SynchronizationContext context)
        {
            var row = ScenarioDefinition as ScenarioOutline;
            int actionCountFromScenarioOutline = row == null
                ? 1
                : row.Examples.SelectMany(e => e.TableBody).Count();

            context.SummaryAggregator.IncrementSynchronized(actionCountFromScenarioOutline);
        }

        protected void RegisterTestCaseToTestSuite(SynchronizationContext context)
        {
            // No suite synchronizer means no suite is being maintained, and registration is
            // skipped.
            if (context.TestSuiteSynchronizer != null)
            {
                context.TestSuiteSynchronizer.AddTestCase(_scenarioDefinitionContext.TestCaseSynchronizer);
                context.Tracer.LogDebug($"Test case {_scenarioDefinitionContext.TestCaseSynchronizer.Id} registered to test suite");
            }
        }

        protected abstract void Synchronize(SynchronizationContext context);
        protected abstract bool Initialize(SynchronizationContext context);
    }
}

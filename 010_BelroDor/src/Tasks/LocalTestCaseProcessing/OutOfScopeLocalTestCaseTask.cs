/*
 * Task for a local test case outside the configured tag or source file scope. Initialize traces
 * only in verbose mode and always returns false. Synchronize throws NotSupportedException if it is
 * ever called. The skipped-scenario count is redirected so the summary counts this test case as
 * out of scope.
 */
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public class OutOfScopeLocalTestCaseTask : ScenarioTaskBase, IExcludedScenarioTask
    {
        private readonly string _reason;

        public OutOfScopeLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, string reason, ILocalTestCaseTaskFactory localTestCaseTaskFactory)
            : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Skipped)
        {
            _reason = reason;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            if (context.Tracer.IsVerbose)
            {
                context.Tracer.TraceTaskStartMessage(this, $"{LocalTestCase.Name} => out of scope, skipped ({_reason})");
            }

            return false;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            throw new System.NotSupportedException("Skipped task cannot be synchronized");
        }

        /// <summary>
        /// Overrides the skip counting so this case increments the out-of-scope counter instead.
        /// </summary>
        protected override void IncrementSkippedScenarios(SynchronizationContext context)
        {
            context.SummaryAggregator.IncrementOutOfScope();
        }
    }
}

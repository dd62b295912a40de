/*
 * Analyzes a local test case with the push synchronizer and registers its links during Initialize,
 * then continues with the inherited skipped-task initialization. If the analysis throws a
 * BelroDorException, it traces a start message naming the test case and id, and rethrows. The
 * trace gives the failure some context, and base.Initialize is never reached in that case.
 */
using BelroDor.Analyzing;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using TestCaseIdentifier = BelroDor.Synchronization.TestCaseIdentifier;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public class AnalyzeLocalTestCaseTask : SkippedLocalTestCaseTask
    {
        private readonly PushSynchronizer _synchronizer;

        public AnalyzeLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId,
            string reason, ILocalTestCaseTaskFactory localTestCaseTaskFactory, PushSynchronizer _synchronizer)
            : base(testCaseSyncContext, testCaseId, reason, localTestCaseTaskFactory)
        {
            this._synchronizer = _synchronizer;
        }


        protected override bool Initialize(SynchronizationContext context)
        {
            try
            {
                // Same analyze-then-register order as in AnalyzeLocalRequirementTask: the links
                // produced by the analysis are the input to RegisterLinks.
                _synchronizer.AnalyzeLocalTestCase(TestCaseSyncContext, _testCaseId, out LinkData[] localLinks, firstSync: true);
                _synchronizer.RegisterLinks(TestCaseSyncContext, localLinks, _testCaseId);
            }
            catch (BelroDorException)
            {
                context.Tracer.TraceTaskStartMessage(this,
                    $"Analyzing local test case {TestCaseSyncContext.LocalTestCase.Name} (#{_testCaseId})...");
                throw;
            }

            return base.Initialize(context);
        }
    }
}

/*
 * Rewrites result outcomes of a LocalTestRun in place from a caller-supplied mapping, reaching
 * each definition's results and all their nested inner results through the visitor base.
 */
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class LocalTestOutcomeMapper : LocalTestRunVisitor
    {
        private Dictionary<TestOutcome, TestOutcome> _testOutcomeMapping;

        public void MapTestOutcome(LocalTestRun localTestRun, Dictionary<TestOutcome, TestOutcome> mapping)
        {
            // The hook takes no extra arguments, so the mapping is kept in a field and must be set
            // before the walk starts.
            _testOutcomeMapping = mapping;
            VisitLocalTestRun(localTestRun);
        }

        protected override void OnVisitTestRunUnitTestResult(TestRunUnitTestResult testRunUnitTestResult, bool isPrimary, bool isInner)
        {
            // Outcomes missing from the mapping stay as they are.
            if (_testOutcomeMapping.TryGetValue(testRunUnitTestResult.Outcome, out var mappedOutcome))
            {
                testRunUnitTestResult.Outcome = mappedOutcome;
            }
        }
    }
}

/*
 * Replaces test outcomes across a whole local test run, inner results included, using a
 * caller-supplied mapping applied during a visitor walk.
 */
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
	public class LocalTestOutcomeMapper : LocalTestRunVisitor
    {
        private Dictionary<TestOutcome, TestOutcome> _testOutcomeMapping;

        public void MapTestOutcome(LocalTestRun localTestRun, Dictionary<TestOutcome, TestOutcome> mapping)
        {
            _testOutcomeMapping = mapping;
            VisitLocalTestRun(localTestRun);
        }

        protected override void OnVisitTestRunUnitTestResult(TestRunTestResult testRunTestResult, bool isInner)
        {
            // Outcomes with no key in the mapping are left unchanged.
            if (_testOutcomeMapping.TryGetValue(testRunTestResult.Outcome, out var mappedOutcome))
                testRunTestResult.Outcome = mappedOutcome;
        }
    }
}

/*
 * Replaces outcomes across a LocalTestRun using a lookup table. MapTestOutcome stores the table in
 * a field and then walks the run, and each visited result reads that field. A null table leaves
 * every outcome as it is.
 */
using System.Collections.Generic;
using BelroDor.Utils;

namespace BelroDor.PublishTestResults.Loaders
{
    public class LocalTestOutcomeMapper : LocalTestRunVisitor
    {
        private Dictionary<TestOutcome, TestOutcome> _testOutcomeMapping;

        public void MapTestOutcome(LocalTestRun localTestRun, Dictionary<TestOutcome, TestOutcome> mapping)
        {
            _testOutcomeMapping = mapping;
            VisitLocalTestRun(localTestRun);
        }

        protected override void OnVisitLocalTestResult(LocalTestResult localTestResult, bool isInner)
        {
            // Each result is visited once, so mappings do not chain. With A→B and B→C, a result
            // that was A ends as B.
            if (_testOutcomeMapping != null && _testOutcomeMapping.TryGetValue(localTestResult.Outcome, out TestOutcome mappedTestOutcome))
            {
                localTestResult.Outcome = mappedTestOutcome;
            }
        }
    }
}

/*
 * Reads pytest-bdd XML through the JUnit loader, changing the adapter and display names and the
 * outcome rule for test cases that have no status.
 */
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Loaders
{
    public class PyTestBddResultLoader : JUnitXmlResultLoader
    {
        protected override string AdapterTypeName => "executor://pytest-bdd/";
        public override string Name => "PyTest-BDD XML result";

        public PyTestBddResultLoader(BelroDorTracer tracer)
            : base(tracer)
        {
        }

        /// <summary>
        /// A blank status falls back to the failure element: present means Failed and absent means
        /// Passed. Any other status uses the base rule.
        /// </summary>
        protected override TestOutcome GetOutcome(string testCaseStatus, JUnitTestCase testCase)
        {
            if (!string.IsNullOrWhiteSpace(testCaseStatus))
                return base.GetOutcome(testCaseStatus, testCase);

            if (testCase.Failure != null)
                return TestOutcome.Failed;

            return TestOutcome.Passed;
        }
    }
}

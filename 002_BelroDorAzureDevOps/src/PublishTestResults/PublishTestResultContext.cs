/*
 * Carries the mutable state of one publish-test-results operation. It holds the local run,
 * configuration, the created run's identifier and URL, the chosen result matcher, the test plan
 * and suites, the test points, and the results matched so far. The collections for matched results
 * and attachments are created up front and cannot be replaced. Building an instance registers it
 * on the given synchronization context.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.PublishTestResults.Matchers;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;

namespace BelroDor.AzureDevOps.PublishTestResults
{
    public class PublishTestResultContext
    {
        public LocalTestRun LocalTestRun { get; set; }
        public TestRunConfiguration Configuration { get; set; }
        public TestRunIdentifier TestRunId { get; set; }
        public string TestRunUrl { get; set; }
        public ITestRunnerResultMatcher TestRunnerResultMatcher { get; set; }
        public int? TestPlanId { get; set; }
        public ITestSuiteReader[] RequirementTestSuites { get; set; }

        /// <summary>
        /// Keyed by an integer. Adding a duplicate key through Add throws, whereas the indexer
        /// overwrites.
        /// </summary>
        public Dictionary<int, TestCaseResultDetails> MatchedResults { get; } = new Dictionary<int, TestCaseResultDetails>();
        public Dictionary<string, string> AttachmentsWithType { get; } = new Dictionary<string, string>();
        public List<TestPointDetails> TestPoints { get; set; } = new List<TestPointDetails>();
        public List<ITestSuiteReader> TestSuites { get; set; } = new List<ITestSuiteReader>();

        /// <summary>
        /// These internal tallies record which local test cases were considered and how many were
        /// found but skipped because no test point existed.
        /// </summary>
        internal List<ConsideredLocalTestCase> ConsideredLocalTestCases { get; set; } = new List<ConsideredLocalTestCase>();
        internal int FoundButSkippedBecauseNoTestPoint { get; set; }

        public PublishTestResultContext(ISynchronizationContext context)
        {
            // Any context previously set on the synchronization context is replaced, and a null
            // context throws here.
            context.PublishTestResultContext = this;
        }
    }
}

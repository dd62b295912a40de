/*
 * Carries the state shared while publishing one local test run: configuration, ids that stay null
 * until known, test points, suites and the results matched so far. The constructor assigns the new
 * instance to the given SynchronizationContext, so it is reachable from there as soon as it
 * exists. MatchedResults and AttachmentsWithType are get-only and start empty, and callers fill
 * them in place.
 */
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults {
    public class PublishTestResultContext {
        public LocalTestRun LocalTestRun { get; set; }
        public TestRunConfiguration Configuration { get; set; }
        public int? TestRunId { get; set; }

        public Dictionary<int, TestRunUnitTestResult> MatchedResults { get; } = new Dictionary<int, TestRunUnitTestResult>();
        public TestRunner TestRunner { get; set; }
        public int? BuildId { get; set; }
        public int? TestPlanId { get; set; }
        public List<TestPointDetails> TestPoints { get; set; } = new List<TestPointDetails>();
        public List<ITestSuiteReader> TestSuites { get; set; } = new List<ITestSuiteReader>();
        public ITestSuiteReader[] RequirementTestSuites { get; set; }

        public Dictionary<string, string> AttachmentsWithType { get; } = new Dictionary<string, string>();

        public PublishTestResultContext(SynchronizationContext context) {
            context.PublishTestResultContext = this;
        }
    }
}

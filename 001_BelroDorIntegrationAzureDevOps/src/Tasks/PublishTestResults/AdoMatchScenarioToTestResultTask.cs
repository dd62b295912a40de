/*
 * Publishes a scenario's test result to the configured test suites and to requirement-based test
 * suites linked through the test case's tags. When multi-suite publishing is enabled and no
 * publish hierarchies are configured, it first finds requirement suites for the work items linked
 * by tags. It then appends this test case's test points from those suites to the shared TestPoints
 * list before running the base matching. After the base step, it traces the titles of every suite
 * that holds one of this test case's test points.
 */
using System.Linq;
using BelroDor.Analyzing;
using BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Integration.TestExecution;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.LocalTestCaseProcessing;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Tracing;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(BelroDorTaskPhases.PublishTestResults)]
    public class AdoMatchScenarioToTestResultTask : MatchScenarioToTestResultTask
    {
        /// <summary>
        /// Gives the shared publish context as its Azure DevOps view, which exposes the test suites
        /// and the requirement-based test suites.
        /// </summary>
        private AdoPublishTestResultContext AdoPublishTestResultContext => _publishTestResultContext.AsAdoContext();

        public AdoMatchScenarioToTestResultTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix, ILocalTestCaseTaskFactory localTestCaseTaskFactory, AdoPublishTestResultContext publishTestResultContext, TagServices tagServices, LocalTestCaseAnalyzerProvider localTestCaseAnalyzerProvider, TestResultMatcherService testResultMatcherService) 
            : base(testCaseSyncContext, testCaseId, tagPrefix, localTestCaseTaskFactory, publishTestResultContext, tagServices, localTestCaseAnalyzerProvider, testResultMatcherService)
        {
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            // Requirement suites are added only when both multi-suite flags are on and no
            // hierarchies are configured. The trace below needs only the first flag.
            if (context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled && context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.PublishToRequirementBasedTestSuites && !context.Settings.Configuration.PublishTestResults.Hierarchies.Any())
            {
                OnPublishToRequirementTestSuiteMatching(context);
            }

            base.Synchronize(context);

            // This runs after base.Synchronize, so the trace also covers the test points added by
            // OnPublishToRequirementTestSuiteMatching.
            if (context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled && !context.Settings.Configuration.PublishTestResults.Hierarchies.Any())
            {
                OnMultiSuitePublishTestResultsMatched(context);
            }
        }

        private void OnMultiSuitePublishTestResultsMatched(SynchronizationContext context)
        {
            // Each test point of this test case is mapped to its suite. Regular test suites are
            // searched first, then requirement suites, and points whose suite ID matches neither
            // are dropped. The query is lazy and only runs inside string.Join below.
            var matchedTestSuites = _publishTestResultContext.TestPoints
                .Where(tp => tp.TestCaseIdentifier.Equals(_testCaseId))
                .Select(tp => AdoPublishTestResultContext.TestSuites
                                  .FirstOrDefault(s => s.Id.GetExistingNumericId() == tp.AsAdo().TestSuiteId) ??
                              AdoPublishTestResultContext.RequirementTestSuites
                                  .FirstOrDefault(s => s.Id.GetExistingNumericId() == tp.AsAdo().TestSuiteId))
                .Where(s => s != null);

            context.Tracer.TraceTaskMessage(this, "Publishing to suites: " + string.Join(", ", matchedTestSuites.Select(s => s.Title)), TraceHighlight.Information);
        }

        private void OnPublishToRequirementTestSuiteMatching(SynchronizationContext context)
        {
            var workItemLinkSpecifications = context.Settings.WorkItemLinkPrefixes;
            var selectedTagPrefixes = context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.LinkTagPrefixes;
            // A null or empty prefix list keeps every link specification. Otherwise only the
            // specifications whose Prefix is listed are kept, so ["story"] keeps only links tagged
            // with the "story" prefix.
            if (selectedTagPrefixes != null && selectedTagPrefixes.Length > 0)
            {
                workItemLinkSpecifications = workItemLinkSpecifications.Where(lp => selectedTagPrefixes.Contains(lp.Prefix));
            }
            var linkData = _tagServices.GetLinkData(TestCaseSyncContext, workItemLinkSpecifications);
            foreach (var link in linkData)
            {
                // A requirement suite is matched when its RequirementId equals the linked work
                // item's numeric ID. Only the first matching suite is used.
                var matchedTestSuite = AdoPublishTestResultContext.RequirementTestSuites.FirstOrDefault(s => s.RequirementId == link.WorkItemIdentifier.GetExistingNumericId());
                if (matchedTestSuite == null)
                {
                    context.Tracer.TraceTaskMessage(this, $"Could not find a requirement based test suite for the linked work item: {link.WorkItemIdentifier}", TraceHighlight.Warning);
                    continue;
                }

                // Test points are taken for the context's configuration, and only the one
                // belonging to this test case is kept.
                var matchedTestPoint = matchedTestSuite.GetTestPoints(AdoPublishTestResultContext.Configuration).FirstOrDefault(tp => tp.TestCaseIdentifier.Equals(_testCaseId));
                if (matchedTestPoint == null)
                {
                    context.Tracer.TraceTaskMessage(this, $"The test case is not included in the related requirement based suite: '{matchedTestSuite.Title}' (#{matchedTestSuite.Id})", TraceHighlight.Warning);
                }
                else
                {
                    context.Tracer.LogVerbose($"The test result will be also published to requirement based suite: '{matchedTestSuite.Title}' (#{matchedTestSuite.Id})");
                    // The matched point is appended to the shared TestPoints list. Later steps
                    // that read that list therefore include this requirement suite.
                    _publishTestResultContext.TestPoints.Add(matchedTestPoint);
                }
            }
        }
    }
}

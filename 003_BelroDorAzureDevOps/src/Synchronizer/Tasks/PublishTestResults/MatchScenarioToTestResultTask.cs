/*
 * Finds the local test result for one tagged scenario and records it in the shared publish context
 * under its test case id, so that a later step can publish it. When multi-suite publishing to
 * requirement-based suites is on, Synchronize first adds test points from the requirement suites
 * linked to the scenario's work items. It then asks the matcher for a result from the local test
 * run, using the feature name, scenario name, feature file path, an optional default namespace and
 * the outline flag. A result is registered only if no result exists yet for that id and some test
 * point in the context carries that id.
 */
using System.Linq;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.PublishTestResults
{
    [BelroDorTask(level: 4)]
    public class MatchScenarioToTestResultTask : ScenarioTaskBase
    {
        /// <summary>
        /// Key for the stored result, and the id that test points are filtered against in every
        /// step below.
        /// </summary>
        private readonly int _testCaseId;
        /// <summary>
        /// Read only by ToString, where it helps identify the task in traces.
        /// </summary>
        private readonly string _tagPrefix;
        private readonly TestResultMatcher _testResultMatcher;
        private readonly PublishTestResultContext _publishTestResultContext;
        private readonly ScenarioSyncServices _scenarioSyncServices;

        public MatchScenarioToTestResultTask(
            ScenarioSyncContext scenarioSyncContext,
            int testCaseId,
            string tagPrefix,
            IScenarioTaskFactory scenarioTaskFactory,
            TestResultMatcher testResultMatcher,
            PublishTestResultContext publishTestResultContext,
            ScenarioSyncServices scenarioSyncServices)
            : base(scenarioSyncContext, scenarioTaskFactory)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _testResultMatcher = testResultMatcher;
            _publishTestResultContext = publishTestResultContext;
            _scenarioSyncServices = scenarioSyncServices;
        }

        /// <summary>
        /// Only traces a start message and returns true unconditionally; all matching happens in
        /// Synchronize.
        /// </summary>
        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"Finding test result for #{_testCaseId} ({Scenario.Name})", TraceHighlight.Normal);

            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            var multiSuitePublishTestResults = context.Settings.Configuration.Customizations.MultiSuitePublishTestResults;

            // This runs before the lookup and before the test point check below, so a test case
            // that is present only in a linked requirement suite still passes that check.
            if (multiSuitePublishTestResults.Enabled && multiSuitePublishTestResults.PublishToRequirementBasedTestSuites)
            {
                OnPublishToRequirementTestSuiteMatching(context);
            }

            // A default namespace is passed only for SpecFlow projects; for other projects it is
            // null.
            var result = _testResultMatcher.GetTestResult(_publishTestResultContext.LocalTestRun,
                Feature.Name,
                Scenario.Name,
                ScenarioSyncContext.BddProject.GetFullPath(ScenarioSyncContext.FeatureFileInput.ProjectRelativePath),
                ScenarioSyncContext.BddProject.IsSpecFlowProject ? ScenarioSyncContext.BddProject.AsSpecFlowProject().DefaultNamespace : null,
                ScenarioSyncContext.IsScenarioOutline);
            
            // A scenario with no local result is skipped through SkipFromConflictException rather
            // than failing the run.
            if (result == null)
                throw new SkipFromConflictException("Not found, skipped.");

            // A second scenario tagged with the same test case id fails here instead of
            // overwriting the first scenario's result.
            if (_publishTestResultContext.MatchedResults.ContainsKey(_testCaseId))
                throw new BelroDorException($"Test result for test case id {_testCaseId} has been already registered. Is this a duplicate test case tag?");

            // All is true on an empty TestPoints list, so with no loaded test points every
            // scenario is skipped here.
            if (_publishTestResultContext.TestPoints.All(tp => tp.TestCaseId != _testCaseId))
                throw new SkipFromConflictException("Found, but test suite(s) do not contain the test case (forgot to synchronize with push before?). Skipped.");

            // The ContainsKey check above ensures that this Add never meets an existing key.
            _publishTestResultContext.MatchedResults.Add(_testCaseId, result);
            // For example, 3 inner results trace "Found 3 results."; with none the message is just
            // "Found."
            context.Tracer.TraceTaskDoneMessage(this, 
                result.InnerResults.Any() ? $"Found {result.InnerResults.Count} results." : "Found.",
                TraceHighlight.Success);

            // This needs only Enabled, while the requirement-suite step above also needs
            // PublishToRequirementBasedTestSuites.
            if (context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled)
            {
                OnMultiSuitePublishTestResultsMatched(context);
            }
        }

        /// <summary>
        /// Only traces suite titles and changes nothing. Each test point of this test case is
        /// resolved by suite id, first in TestSuites and then in RequirementTestSuites, and ids
        /// found in neither are dropped.
        /// </summary>
        private void OnMultiSuitePublishTestResultsMatched(SynchronizationContext context)
        {
            var testSuites = _publishTestResultContext.TestPoints.Where(tp => tp.TestCaseId == _testCaseId)
                .Select(tp => _publishTestResultContext.TestSuites.FirstOrDefault(s => s.Id == tp.TestSuiteId)
                ?? _publishTestResultContext.RequirementTestSuites.FirstOrDefault(s => s.Id == tp.TestSuiteId))
                .Where(s => s != null);

            context.Tracer.TraceTaskMessage(this, $"Publishing to suites: " + string.Join(", ", testSuites.Select(s => s.Title)), TraceHighlight.Success);
        }

        /// <summary>
        /// Adds to the shared TestPoints one test point per linked requirement suite that contains
        /// this test case. Links with no matching suite, and suites that lack the test case, only
        /// produce a warning and are skipped.
        /// </summary>
        private void OnPublishToRequirementTestSuiteMatching(SynchronizationContext context)
        {
            var workItemLinkPrefixes = context.Settings.WorkItemLinkPrefixes;
            var selectedTagPrefixes = context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.LinkTagPrefixes;
            // A null or empty LinkTagPrefixes setting keeps every configured link prefix.
            if (selectedTagPrefixes != null && selectedTagPrefixes.Length > 0)
            {
                // Matching is exact: a setting of ["story"] keeps only prefixes whose Prefix
                // equals "story".
                workItemLinkPrefixes = workItemLinkPrefixes.Where(lp => selectedTagPrefixes.Contains(lp.Prefix));
            }

            LinkData[] scenarioLinks = _scenarioSyncServices.GetLinkData(ScenarioSyncContext, workItemLinkPrefixes);

            foreach (var link in scenarioLinks)
            {
                // find matching test suite
                var requirementTestSuite = _publishTestResultContext.RequirementTestSuites.FirstOrDefault(s => s.RequirementId == link.WorkItemId);
                if (requirementTestSuite == null)
                {
                    context.Tracer.TraceTaskMessage(this, $"Could not find a requirement based test suite for the linked work item: {link.WorkItemId}", TraceHighlight.Warning);
                    continue;
                }
                // Reads test points for the Configuration stored in the shared context, which
                // TfsLoadTestRunConfigurationTask assigns.
                var testPoint = requirementTestSuite.GetTestPoints(_publishTestResultContext.Configuration).FirstOrDefault(tp => tp.TestCaseId == _testCaseId);
                if (testPoint == null)
                {
                    context.Tracer.TraceTaskMessage(this, $"The test case is not included in the related requirement based suite: '{requirementTestSuite.Title}' (#{requirementTestSuite.Id})", TraceHighlight.Warning);
                    continue;
                }

                context.Tracer.LogDebug($"The test result will be also published to requirement based suite: '{requirementTestSuite.Title}' (#{requirementTestSuite.Id})");
                // Test points added here can satisfy the membership check in Synchronize. They
                // also enter the outcome map that TfsCreateTestRunTask builds.
                _publishTestResultContext.TestPoints.Add(testPoint);
            }
        }
        
        /// <summary>
        /// For example, it returns "MatchScenarioToTestResultTask('Login', 42, 'tc')".
        /// </summary>
        public override string ToString()
        {
            return $"{GetType().Name}('{Scenario.Name}', {_testCaseId}, '{_tagPrefix}')";
        }

    }
}

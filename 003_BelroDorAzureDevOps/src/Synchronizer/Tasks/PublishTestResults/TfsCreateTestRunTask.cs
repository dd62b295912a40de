/*
 * Creates the Azure DevOps test run from the matched results. It requires a loaded test plan id.
 * It builds RunCreateSettings from the configuration and the local test run, and pairs each test
 * point whose test case has a matched result with that result. It calls
 * TestCaseManager.CreateTestRun and stores the new run id back in the shared context.
 */
using System.Linq;
using System.Threading;
using BelroDor.AzureDevOps.Synchronizer.Planning;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.PublishTestResults
{
    [BelroDorTask(level: 2, OnDemandResolved = true)]
    public class TfsCreateTestRunTask : BelroDorTaskBase
    {
        private readonly TestCaseManager _testCaseManager;
        private readonly PublishTestResultContext _publishTestResultContext;

        public TfsCreateTestRunTask(TestCaseManager testCaseManager, PublishTestResultContext publishTestResultContext)
        {
            _testCaseManager = testCaseManager;
            _publishTestResultContext = publishTestResultContext;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Publishing test results...", TraceHighlight.Normal);

            // Without a plan id there is nowhere to create the run, so publishing stops with
            // FailedAndQuit.
            if (_publishTestResultContext.TestPlanId == null)
            {
                context.Tracer.TraceTaskDoneMessage(this, $"No test plan has been loaded for publishing test results.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // A configured RunName wins; otherwise the local run name, or "Test Result", gets a
            // suffix, so a local run named "Nightly" becomes "Nightly (published by BelroDor)". A
            // BuildId loaded by TfsLoadBuildTask takes precedence over the configured one, and
            // UseLegacyApi is false when not set.
            var runCreateSettings = new RunCreateSettings
            {
#pragma warning disable 612
                RunName = context.Settings.Configuration.PublishTestResults.RunName ?? (_publishTestResultContext.LocalTestRun.Name ?? "Test Result") + " (published by BelroDor)",
#pragma warning restore 612
                StartedDate = _publishTestResultContext.LocalTestRun.StartTime,
                CompletedDate = _publishTestResultContext.LocalTestRun.FinishTime,
                IsAutomated = context.Settings.Configuration.Synchronization.Automation.Enabled,
                BuildId = _publishTestResultContext.BuildId ?? context.Settings.Configuration.PublishTestResults.BuildId,
                RunComment = context.Settings.Configuration.PublishTestResults.RunComment,
                TestResultComment = context.Settings.Configuration.PublishTestResults.TestResultComment,
                BuildFlavor = context.Settings.Configuration.PublishTestResults.BuildFlavor,
                BuildPlatform = context.Settings.Configuration.PublishTestResults.BuildPlatform,
                UseLegacyApi = context.Settings.Configuration.Remote.UseLegacyPublishApi ?? false,
            };

            // Test points without a matched result are dropped. Several test points for one test
            // case, for example in different suites, each map to the same result, so one result is
            // published to each of them.
            var outcomesForTestPoints = _publishTestResultContext.TestPoints
                .Where(tp => _publishTestResultContext.MatchedResults.ContainsKey(tp.TestCaseId))
                .ToDictionary(tp => tp, testPoint => _publishTestResultContext.MatchedResults[testPoint.TestCaseId]);
            
            // Matches that exist while no test point carries their id still lead to this failure.
            if (outcomesForTestPoints.Count == 0)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Could not find any test case result to publish.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            var testRun = _testCaseManager.CreateTestRun(_publishTestResultContext.TestPlanId.Value, runCreateSettings, outcomesForTestPoints, _publishTestResultContext.AttachmentsWithType);
            // Keeps the created run's id in the shared context alongside the other publish state.
            _publishTestResultContext.TestRunId = testRun.Id;
            context.Tracer.TraceTaskDoneMessage(this, $"Published {outcomesForTestPoints.Count} results as Test Run #{testRun.Id}.", TraceHighlight.Success);

            return TaskResult.Completed;
        }

    }
}

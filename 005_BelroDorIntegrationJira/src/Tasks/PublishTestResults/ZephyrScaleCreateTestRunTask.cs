/*
 * Publishes matched test results to Zephyr Scale as one new test run. Perform first stops with an
 * error when nothing matched and empty publishes are not allowed. It then builds
 * ZephyrScaleRunCreateSettings from the configured run and result settings and the local run's
 * name and times. Next it either creates the run through JiraZephyrScaleTestRunManager or, in
 * dry-run mode, records only a dry-run id. The id and any URL left in PublishTestResultContext
 * feed the final trace message.
 */
using System;
using System.Linq;
using BelroDor.Integration.Jira.ZephyrScale;
using BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models;
using BelroDor.PublishTestResults;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.Jira.Tasks.PublishTestResults
{
    [BelroDorTask(OnDemandResolved = true)]
    public class ZephyrScaleCreateTestRunTask : BelroDorTaskBase, IPublishTestResultsTask
    {
        private readonly SyncSettings _syncSettings;
        private readonly PublishTestResultContext _publishTestResultContext;
        /// <summary>
        /// Does the remote work of creating the run and its results.
        /// </summary>
        private readonly JiraZephyrScaleTestRunManager _jiraZephyrScaleTestRunManager;

        public ZephyrScaleCreateTestRunTask(PublishTestResultContext publishTestResultContext, JiraZephyrScaleTestRunManager jiraZephyrScaleTestRunManager, SyncSettings syncSettings)
        {
            _publishTestResultContext = publishTestResultContext;
            _jiraZephyrScaleTestRunManager = jiraZephyrScaleTestRunManager;
            _syncSettings = syncSettings;
        }

        public override TaskResult Perform(Synchronization.SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Publishing test results...");

            // An empty match fails here unless PublishEmptyResults is set. With that flag set, a
            // run with zero results is still created.
            if (!_publishTestResultContext.MatchedResults.Any() && !context.Settings.Configuration.PublishTestResults.PublishEmptyResults)
            {
                // The diagnostic summary is printed before the error, so the message can point the
                // user to it.
                PublishSummaryTask.DisplayPublishDiagDetails(context, this);
                context.Tracer.TraceTaskDoneWithError(this,
                    "Could not find any test case result to publish. This can be caused by an empty test result file, a test result file that only contains results of non-synchronized tests or by a wrong test result format setting. For the available format specifiers, use the '-f ?' option. " +
                    "Please review the 'Test result publish analysis summary' section above that displays the considered scenarios and the test results found in the test result file(s). " +
                    "By specifying the -v option, BelroDor displays more diagnostic information about the test result matching rules used.");
                return TaskResult.Error;
            }

            // These values are both what gets sent and what the success message counts.
            var results = context.PublishTestResultContext.MatchedResults.Values.ToArray();

            // Two separate dictionaries: one for the run itself, one applied to each result. Both
            // resolve values through the publish context.
            var runSettings = new TestResultSettingDictionary(context.Settings.Configuration.PublishTestResults.TestRunSettings, _publishTestResultContext);
            var resultSettings = new TestResultSettingDictionary(context.Settings.Configuration.PublishTestResults.TestResultSettings, _publishTestResultContext);

            // With no local run name this gives "Test Result (published by BelroDor)"; a
            // configured "name" run setting overrides it.
            var defaultRunName = (_publishTestResultContext.LocalTestRun.Name ?? "Test Result") + " (published by BelroDor)";

            // Start and finish times come straight from the local run. Other run and result values
            // travel inside the two setting dictionaries.
            var runCreateSettings = new ZephyrScaleRunCreateSettings
            {
                RunName = runSettings.GetStringValueOrNull("name") ?? defaultRunName,
                StartedDate = _publishTestResultContext.LocalTestRun.StartTime,
                CompletedDate = _publishTestResultContext.LocalTestRun.FinishTime,

                UseExpectedResultForThenSteps = context.Settings.AsSyncSettings().UseExpectedResultForThenSteps,

                TestRunSettings = runSettings,
                TestResultSettings = resultSettings
            };

            // Only exceptions for which IsNormalError is true are traced and turned into
            // TaskResult.Error; any other exception propagates.
            try
            {
                context.Tracer.LogVerbose($"Creating Test Run '{runCreateSettings.RunName}')");

                // Both branches set TestRunId. Only the real branch sets TestRunUrl.
                if (context.Settings.IsDryRun)
                    CreateTestRunDryRun(context);
                else
                    CreateTestRun(runCreateSettings, results);

                // A null URL, as this task leaves it in dry-run mode, drops the parenthesised
                // suffix from the message.
                var testRunUrlForLog = _publishTestResultContext.TestRunUrl == null ? "" : $" ({_publishTestResultContext.TestRunUrl})";
                context.Tracer.TraceTaskDoneMessage(this, $"Published {results.Length} results as Test Run #{_publishTestResultContext.TestRunId}{testRunUrlForLog}.", TraceHighlight.Success);
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                context.Tracer.TraceTaskDoneWithError(this, "Unable to publish test results.", ex);
                return TaskResult.Error;
            }

            return TaskResult.Success;
        }

        private void CreateTestRun(ZephyrScaleRunCreateSettings runCreateSettings, TestCaseResultDetails[] results)
        {
            // Attachments from the publish context are handed over together with the results.
            CreateResponse createResponse = _jiraZephyrScaleTestRunManager.CreateTestRun(runCreateSettings, results, _publishTestResultContext.AttachmentsWithType);
            // The returned key is the run's identifier for both the id and the URL.
            _publishTestResultContext.TestRunId = TestRunIdentifier.CreateExistingFromStringId(createResponse.Key);
            // The URL is the server URL followed by "/secure/Tests.jspa#/testCycle/" and the key,
            // concatenated as is.
            _publishTestResultContext.TestRunUrl = _syncSettings.RemoteServerUrl + "/secure/Tests.jspa#/testCycle/" + createResponse.Key;
        }

        private void CreateTestRunDryRun(Synchronization.SynchronizationContext context)
        {
            context.Tracer.TraceInformation("Skip publishing Test Run because dry-run mode is enabled.");
            // Nothing is sent to the server; only a dry-run id is recorded, so the success message
            // can still name a run.
            _publishTestResultContext.TestRunId = TestRunIdentifier.CreateDryRun();
        }
    }
}

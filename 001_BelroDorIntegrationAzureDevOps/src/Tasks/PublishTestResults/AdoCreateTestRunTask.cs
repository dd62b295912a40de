/*
 * Turns the matched local test results into an Azure DevOps test run. It first checks that a test
 * plan is loaded, then builds run settings from configuration and the shared publish context. Next
 * it pairs each test point that has a matched result with its result details, and either creates
 * the run or, in dry-run mode, stores a placeholder identifier, writing the run ID and URL back
 * onto the publish context. After a successful publish it may disable the source test run when a
 * build or release pipeline is linked. The two fields are initialised with default! and must be
 * assigned before Perform runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Integration.AzureDevOps.TestRuns;
using BelroDor.Integration.TestExecution;
using BelroDor.PublishTestResults;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(BelroDorTaskExecutionMode.Intermediate, OnDemandResolved = true)]
    public class AdoCreateTestRunTask : BelroDorTaskBase, IPublishTestResultsTask
    {
        private AdoTestRunManager _testRunManager = default!;
        private AdoPublishTestResultContext _publishContext = default!;

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Publishing test results...");

            // Without a test plan ID there is nowhere to create the run, so the task stops before
            // reading any publishing settings.
            if (_publishContext.TestPlanId == null)
            {
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.TestPlanNotExist, "No test plan has been loaded for publishing test results.");

                return TaskResult.DependencyFailed;
            }

            var testRunContext = new TestRunContext
            {
                PublishTestResultContext = _publishContext
            };

            var testPublishingSettings = new TestRunSettings(context.Settings.Configuration.PublishTestResults.TestRunSettings, _publishContext);
            var testResultPublishingSettings = new TestResultSettings(context.Settings.Configuration.PublishTestResults.TestResultSettings, _publishContext);

            // A configured "runType" wins; when it is absent the type is Automated if automation
            // synchronization is enabled and Manual otherwise, so no runType with automation
            // disabled gives Manual.
            var configuredRunType = testPublishingSettings.GetEnumValue<TestRunType>("runType", testRunContext);
            var runType = configuredRunType ?? (context.Settings.Configuration.Synchronization.Automation.Enabled ? TestRunType.Automated : TestRunType.Manual);

            var buildPipelineReference = _publishContext.BuildPipelineReference;
            // Only an unconfigured Manual type is promoted to Automated for a linked build
            // pipeline; an explicitly configured manual type keeps configuredRunType non-null and
            // stays Manual.
            if (buildPipelineReference.IsEnabled() && runType == TestRunType.Manual && configuredRunType == null)
            {
                context.Tracer.TraceTaskMessage(this, $"The Test Run type is set to 'automated' in order to support Azure DevOps pipeline integration.");
                runType = TestRunType.Automated;
            }

            if (buildPipelineReference.IsEnabled())
            {
                context.Tracer.TraceTaskMessage(this, $"Associating test results to pipeline run #{buildPipelineReference.BuildId}");
            }

            var releasePipelineReference = _publishContext.ReleasePipelineReference;
            if (releasePipelineReference.IsEnabled())
            {
                context.Tracer.TraceTaskMessage(this, $"Associating test results to release '{releasePipelineReference.ReleaseUri}'");
            }

            // A local run named "Nightly" becomes "Nightly (published by BelroDor)", and an
            // unnamed one becomes "Test Result (published by BelroDor)". A configured "name"
            // overrides both.
            var runName = $"{_publishContext.LocalTestRun.Name ?? "Test Result"} (published by BelroDor)";
            var runCreateSettings = new RunCreateSettings
            {
                RunName = testPublishingSettings.GetStringValueOrNull("name", testRunContext) ?? runName,
                StartedDate = _publishContext.LocalTestRun.StartTime,
                CompletedDate = _publishContext.LocalTestRun.FinishTime,
                RunType = runType,
                UseExpectedResultForThenSteps = context.Settings.AsSyncSettings().UseExpectedResultForThenSteps,
                TestConfiguration = _publishContext.Configuration,
                BuildPipelineReference = buildPipelineReference,
                ReleasePipelineReference = releasePipelineReference,
                TestRunSettings = testPublishingSettings,
                TestResultSettings = testResultPublishingSettings,
                TestRunContext = testRunContext
            };

            // Keeps only test points whose test case has a matched result, keyed by the Azure
            // DevOps test point details. ToDictionary throws on duplicate keys, and building each
            // value also updates the shared matched result through ExtendTestCaseResultDetails.
            var resultsByTestPointId = _publishContext.TestPoints
                .Where(tp => _publishContext.MatchedResults.ContainsKey(tp.TestCaseIdentifier))
                .ToDictionary(
                    testPoint => testPoint.AsAdo(),
                    testPoint => ExtendTestCaseResultDetails(context, testPoint.AsAdo()));

            // With nothing to publish and empty publishing disabled, the error depends on whether
            // some results matched synchronized scenarios but lacked a test point in the suites
            // for the selected configuration.
            if (resultsByTestPointId.Count == 0 && !context.Settings.Configuration.PublishTestResults.PublishEmptyResults)
            {
                if (_publishContext.FoundButSkippedBecauseNoTestPoint > 0)
                {
                    context.Tracer.TraceTaskDoneWithError(this, ErrorCode.OperationFailed, $"Could not find any test case result to publish. The test result file(s) contain {_publishContext.FoundButSkippedBecauseNoTestPoint} results that can be matched to synchronized scenarios, but the Test Suite(s) did not contain the related Test Cases with the selected Test Configuration. Check the output above for the list of the scenarios that could not be found.");
                }
                else
                {
                    PublishSummaryTask.DisplayPublishDiagDetails(context, this);
                    context.Tracer.TraceTaskDoneWithError(this, ErrorCode.NoTestResultFound, "Could not find any test case result to publish. This can be caused by an empty test result file, a test result file that only contains results of non-synchronized tests or by a wrong test result format setting. For the available format specifiers, use the '-f ?' option. Please review the 'Test result publish analysis summary' section above that displays the considered scenarios and the test results found in the test result file(s). By specifying the -v option, BelroDor displays more diagnostic information about the test result matching rules used.");
                }

                return TaskResult.DependencyFailed;
            }

            try
            { 
                context.Tracer.LogVerbose($"Creating Test Run for Plan #{_publishContext.TestPlanId}... (Run name: '{runCreateSettings.RunName}', Is Automated: {runCreateSettings.RunType}, Build ID: {runCreateSettings.BuildPipelineReference?.BuildId})");
                // In dry-run mode only a dry-run run ID is set and TestRunUrl is not assigned
                // here, so the success message below still has an ID to print.
                if (context.Settings.IsDryRun)
                {
                    CreateTestRunDryRun(context);
                }
                else
                {
                    CreateTestRun(runCreateSettings, resultsByTestPointId);
                }

                // The URL is appended in parentheses only when one is known; otherwise the message
                // ends with the run number.
                var qualifiedNameSuffix = _publishContext.TestRunUrl == null ? "" : $" ({_publishContext.TestRunUrl})";
                context.Tracer.TraceTaskDoneMessage(this, $"Published {resultsByTestPointId.Count} results as Test Run #{_publishContext.TestRunId}{qualifiedNameSuffix}.");
            }
            catch (Exception exception) when (exception.IsNormalError())
            {
                context.Tracer.TraceTaskDoneWithError(this, $"Unable to publish test results.", exception);
                return TaskResult.DependencyFailed;
            }

            // The task succeeds only if both publishing and the optional disabling of the source
            // run succeed.
            return DisableSourceTestRun(context, runCreateSettings) ? TaskResult.Success : TaskResult.DependencyFailed;
        }

        private bool DisableSourceTestRun(CommandContext context, RunCreateSettings runCreateSettings)
        {
            // There is nothing to do unless there is a source run ID, disabling is requested, and
            // at least one of the build or release references is enabled; a null reference counts
            // as disabled.
            if (_publishContext.SourceTestRunId == null || !_publishContext.DisableSourceTestRun || !((runCreateSettings.BuildPipelineReference?.IsEnabled() ?? false) || (runCreateSettings.ReleasePipelineReference?.IsEnabled() ?? false)))
            {
                return true;
            }

            // This tool setting overrides the publish context's request and still counts as
            // success.
            if (context.Settings.Configuration.ToolSettings.DoNotDisableSourceTestRun)
            {
                context.Tracer.LogVerbose("Skip disabling source Test Run because 'toolSettings/DoNotDisableSourceTestRun' is enabled.");
                return true;
            }

            try
            {
                context.Tracer.TraceTaskStartMessage(this, $"Disabling source Test Run (#{_publishContext.SourceTestRunId}) to avoid duplicate test results on the pipeline 'Tests' tab by changing the state to 'NotStarted'. For more information, please check https://docs.example/testruntrx.");

                // The dry-run check comes after the start message, so the log still shows the step
                // that would have run.
                if (context.Settings.IsDryRun)
                {
                    context.Tracer.TraceInformation("Skip disabling source Test Run because dry-run mode is enabled.");
                    return true;
                }

                _testRunManager.DisableSourceTestRun(_publishContext.SourceTestRunId.Value);

                context.Tracer.TraceTaskDoneMessage(this, "Done.");
                return true;
            }
            catch (Exception exception) when (exception.IsNormalError())
            {
                context.Tracer.TraceTaskDoneWithError(this, $"Unable to publish test results.", exception);
                return false;
            }
        }

        private void CreateTestRunDryRun(CommandContext context)
        {
            context.Tracer.TraceInformation($"Skip publishing Test Run because dry-run mode is enabled.");
            _publishContext.TestRunId = TestRunIdentifier.CreateDryRun();
        }

        /// <summary>
        /// Sends the plan ID, settings, results and attachments in one call, then stores the new
        /// run's numeric ID and web URL on the publish context for the summary message and for
        /// later steps.
        /// </summary>
        private void CreateTestRun(RunCreateSettings runCreateSettings, Dictionary<TestPointDetails, TestCaseResultDetails> resultsByTestPointId)
        {
            var testRun = _testRunManager.CreateTestRun(
                _publishContext.TestPlanId,
                runCreateSettings,
                resultsByTestPointId,
                _publishContext.AttachmentsWithType);
            _publishContext.TestRunId = TestRunIdentifier.CreateExistingFromNumericId(testRun.Id);
            _publishContext.TestRunUrl = testRun.WebAccessUrl;
        }

        /// <summary>
        /// The lookup cannot miss, because the Where filter in Perform keeps only test points whose
        /// test case has a matched result. The same result object is modified and returned.
        /// </summary>
        private TestCaseResultDetails ExtendTestCaseResultDetails(CommandContext context, TestPointDetails testPoint)
        {
            var testCaseResult = _publishContext.MatchedResults[testPoint.TestCaseIdentifier];

            // Ignored steps are computed only when the settings and the result's data-driven flag
            // allow them, and only if the test point supplies test actions; otherwise the result's
            // step fields are left unchanged.
            if (ManagedWorkItemSynchronizer.IsIgnoredStepsPossible(context.Settings, testCaseResult.LocalArtifactSyncData.IsDataDriven))
            {
                var testActions = testPoint.GetTestActions();
                if (testActions != null)
                {
                    // The parameter list step index comes from the same call as the ignored step
                    // count, so the two values always describe the same set of test actions.
                    testCaseResult.IgnoredTestCaseStepsCount = AdoTestCaseSynchronizerUtils.GetIgnoredStepCount(context.Settings, testCaseResult.LocalArtifactSyncData.IsDataDriven, testActions, out var parameterListStepIndex);
                    testCaseResult.ParameterListStepIndex = parameterListStepIndex;
                }
            }

            return testCaseResult;
        }
    }
}

/*
 * Gathers what is needed to publish local test results and then creates a test run from them. The
 * tasks share one PublishTestResultContext. TfsLoadTestSuiteForPublishTask sets TestPlanId and
 * adds to TestSuites. TfsLoadTestRunConfigurationTask reads TestSuites to pick a Configuration.
 * TfsLoadBuildTask turns a configured build number into a BuildId in the settings.
 * TfsCreateTestRunTask reads all of this, pairs test points with matched results, creates the run
 * (or a dry-run placeholder) and writes back TestRunId and TestRunUrl. The create task fails if no
 * plan id was stored earlier. Any task that fails returns FailedAndQuit.
 */
using System;
using System.Linq;
using BoDi;
using Microsoft.TeamFoundation.Build.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.PublishTestResults
{
    /// <summary>
    /// Final publishing step: checks that a plan was loaded, resolves the run type and run
    /// settings, pairs test points with matched local results, then creates the remote test run or
    /// a dry-run placeholder.
    /// </summary>
    [BelroDorTask(TaskSlots.AfterSecondStage, OnDemandResolved = true)]
    public class TfsCreateTestRunTask : BelroDorTaskBase
    {
        private readonly TfsTestRunManager _tfsTestRunManager;
        protected readonly TestCaseManager _testCaseManager;
        private readonly PublishTestResultContext _publishTestResultContext;
        private readonly ITfsServiceProvider _tfsServiceProvider;

        public TfsCreateTestRunTask(TfsTestRunManager tfsTestRunManager, PublishTestResultContext publishTestResultContext, TestCaseManager testCaseManager, ITfsServiceProvider tfsServiceProvider)
        {
            _tfsTestRunManager = tfsTestRunManager;
            _publishTestResultContext = publishTestResultContext;
            _testCaseManager = testCaseManager;
            _tfsServiceProvider = tfsServiceProvider;
        }

        /// <summary>
        /// Returns FailedAndQuit when no plan is loaded, when no test point has a matched result,
        /// or when creation throws a normal error. Otherwise returns Completed after a success
        /// message that includes the result count.
        /// </summary>
        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Publishing test results...");

            // TestPlanId is filled only by suite loading, so null means no suite was loaded and
            // there is no plan to create the run in.
            if (_publishTestResultContext.TestPlanId == null)
            {
                context.Tracer.TraceTaskDoneMessage(this, "No test plan has been loaded for publishing test results.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // An explicit runType setting wins. Otherwise the run follows automation sync: enabled
            // gives Automated and disabled gives Manual.
            var runType = context.Settings.Configuration.PublishTestResults.RunType ??
                          (context.Settings.Configuration.Synchronization.Automation.Enabled ? TestRunType.Automated : TestRunType.Manual);
            var buildPipelineReference = context.Settings.Configuration.PublishTestResults.BuildPipelineReference;
            if (buildPipelineReference.IsEnabled() && runType == TestRunType.Manual)
            {
                // The run is switched to Automated only when the type was derived, not set by the
                // user. Example: runType unset, automation disabled, build reference enabled and a
                // server newer than TFS2015 gives Automated. The same case on an older server
                // keeps Manual and logs a warning. An explicit 'manual' keeps Manual with no
                // message.
                if (context.Settings.Configuration.PublishTestResults.RunType == null)
                {
                    if (_tfsServiceProvider.AsAdoConnection().ServerVersion > AdoServerVersion.TFS2015)
                    {
                        context.Tracer.TraceTaskMessage(this, "The Test Run type is set to 'automated' in order to support Azure DevOps pipeline integration.");
                        runType = TestRunType.Automated;
                    }
                    else
                    {
                        context.Tracer.TraceWarning("The test results have been associated to an Azure DevOps build pipeline, but the Test Run type is 'manual'. The test results might not appear in the 'Tests' tab on the build result. Mark the synchronized Test Cases as automated using the 'synchronization/automation/enabled' setting or force creating an automated Test Run using the 'publishTestResults/runType' setting. To keep the Test Run as manual, but remove this warning, set 'publishTestResults/runType' to 'manual'.");
                    }
                }
            }

            if (buildPipelineReference.IsEnabled())
            {
                context.Tracer.TraceTaskMessage(this, $"Associating test results to pipeline run #{buildPipelineReference.BuildId}");
            }

            var releasePipelineReference = context.Settings.Configuration.PublishTestResults.ReleasePipelineReference;
            if (releasePipelineReference.IsEnabled())
            {
                context.Tracer.TraceTaskMessage(this, "Associating test results to release '" + releasePipelineReference.ReleaseUri + "'");
            }

            // An explicit RunName is used as is. Otherwise the suffix is appended: a local run
            // named "Nightly" becomes "Nightly (published by BelroDor)", and a local run with no
            // name becomes "Test Result (published by BelroDor)".
            var runCreateSettings = new RunCreateSettings
            {
                RunName = context.Settings.Configuration.PublishTestResults.RunName ?? (_publishTestResultContext.LocalTestRun.Name ?? "Test Result") + " (published by BelroDor)",
                StartedDate = _publishTestResultContext.LocalTestRun.StartTime,
                CompletedDate = _publishTestResultContext.LocalTestRun.FinishTime,
                RunType = runType,
                RunComment = context.Settings.Configuration.PublishTestResults.RunComment,
                TestResultComment = context.Settings.Configuration.PublishTestResults.TestResultComment,
                CreateSubResults = context.Settings.Configuration.PublishTestResults.CreateSubResults,
                UseExpectedResultForThenSteps = context.Settings.AsSyncSettings().UseExpectedResultForThenSteps,
                TestConfiguration = _publishTestResultContext.Configuration,
                BuildPipelineReference = buildPipelineReference,
                ReleasePipelineReference = releasePipelineReference,
            };

            // Keeps only test points whose test case has a matched local result, so the later
            // dictionary lookup cannot miss. Test points that share a test case all get the same
            // TestCaseResultDetails object, which ExtendTestCaseResultDetails changes in place.
            var resultsByTestPointId = _publishTestResultContext.TestPoints
                .Where(tp => _publishTestResultContext.MatchedResults.ContainsKey(tp.TestCaseId))
                .ToDictionary(testPoint => testPoint, testPoint => ExtendTestCaseResultDetails(context, testPoint));

            // Separates two empty cases. In the first, results did match scenarios but the suites
            // had no test point for them in the chosen configuration. In the second, nothing
            // matched, so the diagnostic summary is printed before the error.
            if (resultsByTestPointId.Count == 0)
            {
                if (_publishTestResultContext.FoundButSkippedBecauseNoTestPoint > 0)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Could not find any test case result to publish. The test result file(s) contain {_publishTestResultContext.FoundButSkippedBecauseNoTestPoint} results that can be matched to synchronized scenarios, but the Test Suite(s) did not contain the related Test Cases with the selected Test Configuration. Check the output above for the list of the scenarios that could not be found.", TraceHighlight.Error);
                }
                else
                {
                    DisplayPublishDiagDetails(context);

                    context.Tracer.TraceTaskDoneMessage(this, "Could not find any test case result to publish. This can be caused by an empty test result file, a test result file that only contains results of non-synchronized tests or by a wrong test result format setting. For the available format specifiers, use the '-f ?' option. Please review the 'Test result publish analysis summary' section above that displays the considered scenarios and the test results found in the test result file(s). By specifying the -v option, BelroDor displays more diagnostic information about the test result matching rules used.", TraceHighlight.Error);
                }

                return TaskResult.FailedAndQuit;
            }

            try
            {
                // TestPlanId.Value is non-null here because of the check at the start of Perform.
                context.Tracer.LogVerbose($"Creating Test Run for Plan #{_publishTestResultContext.TestPlanId.Value}... (Run name: '{runCreateSettings.RunName}', Is Automated: {runCreateSettings.RunType}, Build ID: {runCreateSettings.BuildPipelineReference?.BuildId}, Run Comment: '{runCreateSettings.RunComment}')");

                // Dry run stores a placeholder run id and does not call the server. TestRunUrl is
                // left as it was, so the success message normally has no URL suffix.
                if (context.Settings.IsDryRun)
                    CreateTestRunDryRun(context);
                else
                    CreateTestRun(runCreateSettings, resultsByTestPointId);

                // Example: a URL of "u" gives the message suffix " (u)". A null URL adds nothing.
                var testRunSuffix = _publishTestResultContext.TestRunUrl == null ? "" : " (" + _publishTestResultContext.TestRunUrl + ")";
                context.Tracer.TraceTaskDoneMessage(this, $"Published {resultsByTestPointId.Count} results as Test Run #{_publishTestResultContext.TestRunId}{testRunSuffix}.", TraceHighlight.Success);
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                context.Tracer.TraceTaskDoneMessage(this, "Unable to publish test results.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }

            return TaskResult.Completed;
        }

        /// <summary>
        /// Produces the run identifier that the success message reads from the context, without
        /// creating anything remotely.
        /// </summary>
        private void CreateTestRunDryRun(SynchronizationContext context)
        {
            context.Tracer.TraceInformation("Skip publishing Test Run because dry-run mode is enabled.");
            _publishTestResultContext.TestRunId = TestRunIdentifier.CreateDryRun();
        }

        /// <summary>
        /// Passes the plan id, settings, paired results and the context's typed attachments to the
        /// run manager. It then stores the new run's id and web URL in the shared context for the
        /// success message.
        /// </summary>
        private void CreateTestRun(RunCreateSettings runCreateSettings, System.Collections.Generic.Dictionary<TestPointDetails, TestCaseResultDetails> resultsByTestPointId)
        {
            var testRun = _tfsTestRunManager.CreateTestRun(_publishTestResultContext.TestPlanId.Value, runCreateSettings, resultsByTestPointId, _publishTestResultContext.AttachmentsWithType);

            _publishTestResultContext.TestRunId = TestRunIdentifier.CreateExisting(testRun.Id);
            _publishTestResultContext.TestRunUrl = testRun.WebAccessUrl;
        }

        /// <summary>
        /// Lists the test definitions loaded from the result files, then each scenario that was
        /// considered with its matching rules. This lets the user compare the two lists to see why
        /// nothing matched. Uses no highlight, so it reads as plain output before the error.
        /// </summary>
        private void DisplayPublishDiagDetails(SynchronizationContext context)
        {
            var traceHighlight = TraceHighlight.None;

            context.Tracer.TraceTaskDoneMessage(this, "Test result publish analysis summary:", traceHighlight);
            context.Tracer.TraceTaskDoneMessage(this, "", traceHighlight);
            context.Tracer.TraceTaskDoneMessage(this, "  Test results loaded from the provided result file(s)", traceHighlight);
            foreach (var result in _publishTestResultContext.LocalTestRun.TestDefinitions)
            {
                context.Tracer.TraceTaskDoneMessage(this, "    - <name>=" + result.Name + ", <className>=" + result.ClassName + ", <methodName>=" + result.MethodName, traceHighlight);
            }
            context.Tracer.TraceTaskDoneMessage(this, "", traceHighlight);

            context.Tracer.TraceTaskDoneMessage(this, "  Considered scenarios with with the result format specific matching rules:", traceHighlight);
            foreach (var scenario in _publishTestResultContext.ConsideredLocalTestCases)
            {
                // A scenario with no TestCaseLink prints an empty id after '#'.
                context.Tracer.TraceTaskDoneMessage(this, $"    - #{scenario.LocalTestCase.TestCaseLink?.TestCaseId}: {scenario.LocalTestCase.Name} (in {scenario.LocalTestCaseContainer.SourceFile.ProjectRelativePath})", traceHighlight);

                context.Tracer.TraceTaskDoneMessage(this, "      Matching rules: " + scenario.MatchingRules, traceHighlight);
            }
        }

        /// <summary>
        /// Takes the matched result for the test point's test case. When ignored steps are
        /// possible, it adds the ignored-step count and parameter-list step index computed from the
        /// remote test actions. It changes and returns the same stored object.
        /// </summary>
        private TestCaseResultDetails ExtendTestCaseResultDetails(SynchronizationContext context, TestPointDetails testPoint)
        {
            var testCaseResultDetails = _publishTestResultContext.MatchedResults[testPoint.TestCaseId];
            // When ignored steps are not possible, or the test point returns no actions,
            // IgnoredTestCaseStepsCount and ParameterListStepIndex keep their previous values.
            if (TestCaseSynchronizer.IsIgnoredStepsPossible(context.Settings, testCaseResultDetails.LocalTestCase.IsDataDrivenTest))
            {
                var actions = testPoint.GetTestActions();
                if (actions != null)
                {
                    int? parameterListStepIndex;
                    // GetIgnoredStepCount returns the count and also reports, through the out
                    // parameter, the index of the parameter-list step, which may be null.
                    testCaseResultDetails.IgnoredTestCaseStepsCount = AdoTestCaseSynchronizer.GetIgnoredStepCount(context.Settings, testCaseResultDetails.LocalTestCase.IsDataDrivenTest, actions, out parameterListStepIndex);
                    testCaseResultDetails.ParameterListStepIndex = parameterListStepIndex;
                }
            }

            return testCaseResultDetails;
        }
    }

    /// <summary>
    /// Turns a configured build number into a build id and writes it into the build pipeline
    /// reference in the settings. TfsCreateTestRunTask later reads that reference for the
    /// association message and the run settings.
    /// </summary>
    [BelroDorTask(TaskSlots.AfterSecondStage, OnDemandResolved = true)]
    public class TfsLoadBuildTask : BelroDorTaskBase
    {
        private readonly SyncSettings _settings;
        private readonly PublishTestResultContext _publishTestResultContext;
        private readonly ITfsServiceProvider _tfsServiceProvider;

        public TfsLoadBuildTask(SyncSettings settings, PublishTestResultContext publishTestResultContext, ITfsServiceProvider tfsServiceProvider)
        {
            _settings = settings;
            _publishTestResultContext = publishTestResultContext;
            _tfsServiceProvider = tfsServiceProvider;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            var buildNumber = context.Settings.Configuration.PublishTestResults.BuildPipelineReference.BuildNumber;
            // Without a build number there is nothing to resolve, so the task completes without
            // tracing. ShouldLoadBuild tests the same condition.
            if (buildNumber == null)
                return TaskResult.Completed;

            context.Tracer.TraceTaskStartMessage(this, "Loading build '" + buildNumber + "'...");

            try
            {
                // Looks up builds in the team project by build number and uses the first one
                // returned. An empty result is reported as not found and fails the task.
                var build = _tfsServiceProvider.GetBuildHttpClient().GetBuilds(_settings.TeamProjectName, buildNumber).FirstOrDefault();
                if (build == null)
                {
                    context.Tracer.TraceTaskDoneMessage(this, "Unable to find build '" + buildNumber + "'", TraceHighlight.Error);
                    return TaskResult.FailedAndQuit;
                }

                context.Tracer.TraceTaskDoneMessage(this, $"Build #{build.Id} loaded.", TraceHighlight.Success);

                // Writing into the shared settings object is what makes the resolved id visible to
                // later tasks.
                context.Settings.Configuration.PublishTestResults.BuildPipelineReference.BuildId = build.Id;

                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);

                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// Tells whether this task has work to do, using the same null test as Perform.
        /// </summary>
        public static bool ShouldLoadBuild(SynchronizationContext context)
        {
            return context.Settings.Configuration.PublishTestResults.BuildPipelineReference.BuildNumber != null;
        }
    }

    /// <summary>
    /// Chooses the Test Configuration that results are published against and stores it in the
    /// shared context for the create-run task.
    /// </summary>
    [BelroDorTask(TaskSlots.AfterSecondStage, OnDemandResolved = true)]
    public class TfsLoadTestRunConfigurationTask : BelroDorTaskBase
    {
        private readonly TestCaseManager _testCaseManager;
        private readonly PublishTestResultContext _publishTestResultContext;

        public TfsLoadTestRunConfigurationTask(TestCaseManager testCaseManager, PublishTestResultContext publishTestResultContext)
        {
            _testCaseManager = testCaseManager;
            _publishTestResultContext = publishTestResultContext;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading test run configuration...");

            try
            {
                var testRunConfiguration = GetTestRunConfiguration(context);

                _publishTestResultContext.Configuration = testRunConfiguration;

                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);

                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// Resolution order: with no configured value, the single configuration assigned to a
        /// single loaded suite is used. Otherwise the configured value is required and opened by
        /// id, or found by name when no id is given.
        /// </summary>
        private TfsIntegration.TypedWrappers.TestRunConfiguration GetTestRunConfiguration(SynchronizationContext context)
        {
            var configuration = context.Settings.Configuration.PublishTestResults.TestConfiguration;

            if (configuration == null)
            {
                var configurationDetails = GetAssignedSingleConfiguration();
                if (configurationDetails != null)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"The single Test Configuration of the Test Suite is used: #{configurationDetails.Id} '{configurationDetails.Name}'.", TraceHighlight.Success);
                    return configurationDetails;
                }
            }

            // This is reached with a null configuration only when auto-detection returned null,
            // meaning there were several suites or several assigned configurations.
            if (configuration == null)
                throw new BelroDorException("The Test Suite has multiple Test Configuration assigned or you are publishing to multiple test suites. Therefore the Test Configuration must be specified explicitly using the '--testConfiguration' (-c) option or using the 'publishTestResults/testConfiguration' setting in the configuration file.");

            // An id takes precedence over a name when both are present.
            var testConfiguration = configuration.Id.HasValue 
                ? _testCaseManager.OpenTestConfiguration(configuration.Id.Value)
                : _testCaseManager.FindTestConfiguration(configuration.Name, true);

            // Feature usage is recorded only on this explicit-configuration path, not when the
            // suite's single configuration is picked automatically.
            TelemetryServiceEvents.TrackFeatureUsage(EventTracking.TelemetryService.Instance, "pubtr_cust_conf");

            context.Tracer.TraceTaskDoneMessage(this, $"Configuration #{testConfiguration.Id} '{testConfiguration.Name}' loaded.", TraceHighlight.Success);
            return testConfiguration;
        }

        /// <summary>
        /// Returns null when there is not exactly one loaded suite, or when that suite has more
        /// than one assigned configuration. It throws when the suite has none. Example: two suites
        /// give null, and with no configured value the caller then throws.
        /// </summary>
        private TfsIntegration.TypedWrappers.TestRunConfiguration GetAssignedSingleConfiguration()
        {
            if (_publishTestResultContext.TestSuites.Count != 1)
                return null;

            var configurations = _testCaseManager.GetAssignedConfigurations(_publishTestResultContext.TestSuites[0]);
            if (configurations.Length == 0)
                throw new BelroDorException("Could not retrieve assigned Test Configuration for the Test Suite. Please specify the Test Configuration explicitly using the '--testConfiguration' (-c) option or using the 'publishTestResults/testConfiguration' setting in the configuration file.");

            if (configurations.Length > 1)
                return null;

            return configurations[0];
        }
    }

    /// <summary>
    /// Opens the configured test suite, records its plan id as TestPlanId, and adds the reader to
    /// the context's TestSuites for the later configuration and run tasks.
    /// </summary>
    [BelroDorTask(TaskSlots.AfterSecondStage, OnDemandResolved = true)]
    public class TfsLoadTestSuiteForPublishTask : BelroDorTaskBase
    {
        protected readonly SyncSettings _settings;
        protected readonly PublishTestResultContext _publishTestResultContext;
        protected readonly TestCaseManager _testCaseManager;

        public TfsLoadTestSuiteForPublishTask(PublishTestResultContext publishTestResultContext, SyncSettings settings, TestCaseManager testCaseManager)
        {
            _publishTestResultContext = publishTestResultContext;
            _settings = settings;
            _testCaseManager = testCaseManager;
        }

        /// <summary>
        /// Gets a reader for the configured suite from the test case manager. It is protected, so
        /// derived task classes can call it.
        /// </summary>
        protected ITestSuiteReader OpenTestSuiteReader(SynchronizationContext context, Configuration.TestSuiteConfiguration testSuiteConfiguration)
        {
            return _testCaseManager.GetTestSuiteReader(testSuiteConfiguration, false);
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading test suite for publishing test results...");

            // A suite set under publishTestResults takes precedence over the general remote suite.
            var testSuiteConfiguration = _settings.Configuration.PublishTestResults.TestSuite ?? _settings.Configuration.Remote.TestSuite;
            if (testSuiteConfiguration == null)
            {
                context.Tracer.TraceTaskDoneMessage(this, "No test suite has been configured. Use '--testSuite' option or add 'remote/testSuite' or 'publishTestResults/testSuite' section to the config file.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            try
            {
                var testSuite = OpenTestSuiteReader(context, testSuiteConfiguration);

                // A null reader fails the task without an extra message from this task.
                if (testSuite == null)
                    return TaskResult.FailedAndQuit;

                // Sets TestPlanId to this suite's plan, replacing any earlier value, while the
                // suite itself is appended to the list.
                _publishTestResultContext.TestPlanId = testSuite.TestPlanId;
                _publishTestResultContext.TestSuites.Add(testSuite);

                context.Tracer.TraceTaskDoneMessage(this, $"Test Suite '{testSuite.Title}' (#{testSuite.Id}) loaded from Test Plan #{testSuite.TestPlanId}.", TraceHighlight.Success);

                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);

                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// This single-suite loader is needed only when the multi-suite publishing customization is
        /// disabled.
        /// </summary>
        public static bool ShouldLoadTestSuiteForPublish(SynchronizationContext context)
        {
            return !context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled;
        }
    }
}

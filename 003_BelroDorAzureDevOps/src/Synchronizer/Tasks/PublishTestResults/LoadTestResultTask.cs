/*
 * Loads a local test-result file with a loader chosen from the configured path and format, and can
 * remap inconclusive outcomes to a configured outcome. It then stores the run, the detected test
 * runner and the attachment list in the shared PublishTestResultContext, where later publishing
 * tasks read them. Any BelroDorException while loading, including an unknown outcome name, ends
 * the whole run with FailedAndQuit. Only after a successful load does the license check run. That
 * check depends on the test runner detected during loading.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BelroDor.AzureDevOps.Licensing;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Loaders;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using TestLocalTestRun = BelroDor.AzureDevOps.Synchronizer.PublishTestResults.LocalTestRun;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.PublishTestResults
{
    [BelroDorTask(2)]
    public class LoadTestResultTask : BelroDorTaskBase
    {
        /// <summary>
        /// Shared with later tasks; this task fills LocalTestRun, TestRunner and
        /// AttachmentsWithType.
        /// </summary>
        private readonly PublishTestResultContext _publishTestResultContext;
        private readonly TestResultLoaderFactory _testResultLoaderFactory;
        private readonly TestResultMatcher _testResultMatcher;

        public LoadTestResultTask(PublishTestResultContext publishTestResultContext, TestResultLoaderFactory testResultLoaderFactory, TestResultMatcher testResultMatcher)
        {
            _publishTestResultContext = publishTestResultContext;
            _testResultLoaderFactory = testResultLoaderFactory;
            _testResultMatcher = testResultMatcher;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            var path = context.Settings.Configuration.PublishTestResults.TestResult.FilePath;

            try
            {
                var testResultLoader = _testResultLoaderFactory.CreateTestResultLoader(path, context.Settings.Configuration.PublishTestResults.TestResult.FileFormat);

                // The start message is traced only after the loader is created, so it can name the
                // loader actually chosen for the configured format.
                context.Tracer.TraceTaskStartMessage(this, "Loading test results from " + context.Tracer.GetPathForTrace(path) + " using " + testResultLoader.Name + " loader...", TraceHighlight.Normal);
                var localTestRun = testResultLoader.LoadTestResult(path);

                // A null setting leaves outcomes unchanged; any non-null string, even an empty
                // one, is parsed and must name a TestOutcome member.
                if (context.Settings.Configuration.PublishTestResults.TreatInconclusiveAs != null)
                {
                    TreatInconclusiveAs(localTestRun, context.Settings.Configuration.PublishTestResults.TreatInconclusiveAs, context);
                }

                _publishTestResultContext.LocalTestRun = localTestRun;
                // The results file itself is always registered as an attachment, ahead of any
                // configured extra files.
                _publishTestResultContext.AttachmentsWithType.Add(path, "TmiTestRunSummary");

                // Detection runs on the run after inconclusive remapping. CheckLicenseType reads
                // the result, so this must happen before that check.
                _publishTestResultContext.TestRunner = _testResultMatcher.DetectTestRunner(_publishTestResultContext.LocalTestRun);

                // AttachedFiles is optional; when it is null, only the results file is attached.
                if (context.Settings.Configuration.PublishTestResults.TestResult.AttachedFiles != null)
                {
                    foreach (var attachedFilePath in context.Settings.Configuration.PublishTestResults.TestResult.AttachedFiles)
                    {
                        _publishTestResultContext.AttachmentsWithType.Add(attachedFilePath, "GeneralAttachment");
                    }
                }

                // Counts only definitions that carry a primary result, so definitions without a
                // result are loaded but not reported.
                var resultCount = _publishTestResultContext.LocalTestRun.TestDefinitions.Count(td => td.PrimaryResult != null);
                context.Tracer.TraceTaskDoneMessage(this, $"Loaded {resultCount} {_publishTestResultContext.TestRunner} test results.", TraceHighlight.Success);
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Unable to load test results from " + context.Tracer.GetPathForTrace(path), TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }

            // Runs outside the try, so a license refusal is traced by CheckLicenseType itself
            // rather than as a load failure.
            if (!CheckLicenseType(context))
            {
                return TaskResult.FailedAndQuit;
            }

            return TaskResult.Completed;
        }

        /// <summary>
        /// Throws rather than returning a status, so Perform's catch turns a bad setting into
        /// FailedAndQuit.
        /// </summary>
        private void TreatInconclusiveAs(TestLocalTestRun testResult, string treatInconclusiveAsString, SynchronizationContext context)
        {
            // Enum.TryParse is case-sensitive here, so "Passed" maps Inconclusive to Passed while
            // "passed" fails. Numeric strings are also accepted by TryParse.
            if (!Enum.TryParse<TestOutcome>(treatInconclusiveAsString, out var treatInconclusiveAs))
            {
                throw new BelroDorException($"Unknown test outcome value ('{treatInconclusiveAsString}') specified for inconclusive tests. The following values are allowed: {String.Join(", ", Enum.GetNames(typeof(TestOutcome)))} ");
            }

            var localTestResultMapper = new LocalTestOutcomeMapper();
            // The mapping holds a single entry, so only Inconclusive outcomes change and every
            // other outcome is left as loaded.
            localTestResultMapper.MapTestOutcome(testResult, new Dictionary<TestOutcome, TestOutcome> { { TestOutcome.Inconclusive, treatInconclusiveAs } });
        }

        /// <summary>
        /// Only runners carrying EnterpriseTestRunnerFlag are checked; every other runner passes
        /// regardless of license.
        /// </summary>
        public bool CheckLicenseType(SynchronizationContext context)
        {
            if (_publishTestResultContext.TestRunner.HasFlag(TestRunner.EnterpriseTestRunnerFlag))
            {
                // A missing license is treated as LicenseType.Unknown, which then goes through the
                // same threshold comparison.
                var activeLicenseType = context.License?.LicenseType ?? LicenseType.Unknown;
                // The comparison uses the enum's numeric value, so any license type whose value is
                // below 5 is refused.
                if ((int)activeLicenseType < 5)
                {
                    EventTracking.EventTracker.TracPublishLimit(activeLicenseType);

                    context.Tracer.TraceTaskDoneMessage(this, "Your license type does not allow " + _publishTestResultContext.TestRunner.GetDescription() + " integration. Please check plans at http://plans.example or contact licensing@vendor.example.", TraceHighlight.Error);
                    return false;
                }
            }

            return true;
        }
    }
}

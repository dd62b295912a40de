/*
 * Loads the test result files named in the publishTestResults configuration and combines them into
 * one LocalTestRun stored on the shared PublishTestResultContext. Perform validates the format
 * setting, expands folders into files the loader provider accepts, loads each file through
 * LoadTestResultFile, merges the runs, and registers each result file and each configured extra
 * file as a typed attachment. The matcher picked for the first loaded file that has results is
 * kept in the context, and every later file must be one that matcher can process. The license
 * check runs last because it depends on that matcher. Each failure Perform detects is traced and
 * returns TaskResult.FailedAndQuit.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.PublishTestResults.Loaders;
using BelroDor.AzureDevOps.PublishTestResults.Matchers;
using BelroDor.AzureDevOps.Plugins;
using System.IO;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Logging;
using BelroDor.AzureDevOps.Licensing;

namespace BelroDor.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(2)]
    public class LoadTestResultTask : BelroDorTaskBase
    {
        /// <summary>
        /// LogTestResult writes its per-test dump only when the tracer has this diagnostic category
        /// enabled.
        /// </summary>
        public const string DiagCategory = "LoadTestResult";

        /// <summary>
        /// Shared with other tasks: this task writes LocalTestRun, TestRunnerResultMatcher and
        /// AttachmentsWithType into it.
        /// </summary>
        private readonly PublishTestResultContext _publishTestResultContext;
        private readonly TestResultLoaderProvider _testResultLoaderProvider;
        private readonly TestResultMatcherProvider _testResultMatcherProvider;
        public LoadTestResultTask(PublishTestResultContext publishTestResultContext, TestResultLoaderProvider testResultLoaderProvider, TestResultMatcherProvider testResultMatcherProvider)
        {
            _publishTestResultContext = publishTestResultContext;
            _testResultLoaderProvider = testResultLoaderProvider;
            _testResultMatcherProvider = testResultMatcherProvider;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            // A format of "?" is a request to list the loader formats, so the task prints them and
            // stops without loading anything.
            if (context.Settings.Configuration.PublishTestResults.TestResult.FileFormat == "?")
            {
                context.Tracer.TraceTaskDoneMessage(this, 
                    "Test result file format not specified. The result file format can be specified using the " +
                    "-f (--testResultFileFormat) option or in the 'publishTestResults/testResult/fileFormat' section of the configuration file (e.g -f CucumberJavaJUnitXml). " +
                    "Available formats: " + Environment.NewLine + GetAvailableFormatsMessage(), TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // ToArray runs the lazy GetFilePaths enumeration exactly once, so the directory walk
            // and its verbose skip messages are not repeated by the count check, the TRX check and
            // the load loop.
            var filePaths = GetFilePaths(context.Settings.Configuration.PublishTestResults.TestResult, context).ToArray();
            // This happens when the configured folders hold no file the loader provider accepts,
            // or when no file spec is configured.
            if (filePaths.Length == 0)
            {
                context.Tracer.TraceTaskDoneMessage(this,
                    "Could not find any test result file that matches to the specified format (" +
                    context.Settings.Configuration.PublishTestResults.TestResult.FileFormat +
                    "). Consider specifying another format using the --testResultFileFormat option (use '?' to list possible formats).", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            // The default TRX format is accepted only when every path has a .trx extension,
            // compared case-insensitively. For example, paths a.trx and b.xml fail here before any
            // file is loaded.
            if (context.Settings.Configuration.PublishTestResults.TestResult.FileFormat.Equals("Trx (default)", StringComparison.InvariantCultureIgnoreCase)
                && !filePaths.All(f => ".trx".Equals(Path.GetExtension(f), StringComparison.InvariantCultureIgnoreCase)))
            {
                context.Tracer.TraceTaskDoneMessage(this,
                    "The default test result format (TRX) can only be used for files with .trx extension. " +
                    "Try specifying a different result file format using the -f (--testResultFileFormat) option or in the " +
                    "'publishTestResults/testResult/fileFormat' section of the configuration file (e.g -f CucumberJavaJUnitXml). " +
                    "Available formats: " + Environment.NewLine + GetAvailableFormatsMessage(), TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            var testResults = new List<LocalTestRun>();
            // Loading stops at the first file that fails, and runs already loaded are dropped
            // because the task quits.
            foreach (var filePath in filePaths)
            {
                var testResult = LoadTestResultFile(filePath, context);
                if (testResult == null)
                    return TaskResult.FailedAndQuit;
                testResults.Add(testResult);
                // Each successfully loaded result file is also registered as an attachment of type
                // TmiTestRunSummary.
                _publishTestResultContext.AttachmentsWithType.Add(filePath, "TmiTestRunSummary");
            }

            // The list cannot be empty here: filePaths had at least one entry and every failed
            // load has already returned, so the merge never yields null on this path.
            _publishTestResultContext.LocalTestRun = MergeTestResults(testResults);

            // A single file with no results only produces a warning in LoadTestResultFile. The
            // task fails only when the merged total is zero.
            if (_publishTestResultContext.LocalTestRun.GetTestResultCount() == 0)
            {
                context.Tracer.TraceTaskDoneMessage(this, 
                    "No test results found in any of the processed files.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            if (context.Settings.Configuration.PublishTestResults.TestResult.AttachedFiles != null)
            {
                foreach (var attachedFile in context.Settings.Configuration.PublishTestResults.TestResult.AttachedFiles)
                {
                    _publishTestResultContext.AttachmentsWithType.Add(attachedFile, "GeneralAttachment");
                }
            }
            // Runs after loading because the license depends on the matcher that SetResultMatcher
            // chose.
            if (!CheckLicenseType(context))
                return TaskResult.FailedAndQuit;
            return TaskResult.Completed;
        }

        private string GetAvailableFormatsMessage()
        {
            // Lists each loader's description on its own line, indented by two spaces.
            return string.Join(Environment.NewLine, _testResultLoaderProvider.GetServices().Select(s => "  "+ s.ServiceDescription));
        }

        /// <summary>
        /// Mutates the first run in place and returns it as the merged run. The earliest start and
        /// the latest finish are kept, the first non-null Name wins, and test definitions are
        /// appended in file order. For example, runs starting at 10:00 and 9:30 and finishing at
        /// 10:20 and 10:05 merge to start 9:30 and finish 10:20. Telemetry is recorded only when
        /// there are two or more runs.
        /// </summary>
        private LocalTestRun MergeTestResults(List<LocalTestRun> localTestRuns)
        {
            if (localTestRuns.Count == 0)
                return null;
            if (localTestRuns.Count == 1)
                return localTestRuns[0];
            var mergedTestRun = localTestRuns[0];
            foreach (var localTestRun in localTestRuns.Skip(1))
            {
                // If the merged run has no start time, it adopts the next run's start time, which
                // may also be null. The minimum is taken only when both values are present.
                if (!mergedTestRun.StartTime.HasValue)
                    mergedTestRun.StartTime = localTestRun.StartTime;
                if (localTestRun.StartTime.HasValue && mergedTestRun.StartTime.HasValue)
                    mergedTestRun.StartTime =
                        localTestRun.StartTime < mergedTestRun.StartTime ? localTestRun.StartTime : mergedTestRun.StartTime;

                if (!mergedTestRun.FinishTime.HasValue)
                    mergedTestRun.FinishTime = localTestRun.FinishTime;
                if (localTestRun.FinishTime.HasValue && mergedTestRun.FinishTime.HasValue)
                    mergedTestRun.FinishTime =
                        localTestRun.FinishTime > mergedTestRun.FinishTime ? localTestRun.FinishTime : mergedTestRun.FinishTime;
                if (mergedTestRun.Name == null)
                    mergedTestRun.Name = localTestRun.Name;

                mergedTestRun.TestDefinitions.AddRange(localTestRun.TestDefinitions);
            }

            TelemetryServiceEvents.TrackMultipleTestResults(TelemetryService.Instance, localTestRuns.Count);

            return mergedTestRun;
        }

        /// <summary>
        /// Folders are walked recursively, and a file is yielded only when the non-throwing lookup
        /// (false) finds a loader for it. Any other spec, including a missing path or a wildcard
        /// pattern, is passed through unchanged so that LoadTestResultFile reports the error.
        /// </summary>
        private IEnumerable<string> GetFilePaths(TestResultConfiguration testResultConfiguration, 
            SynchronizationContext context)
        {
            foreach (var pathPattern in GetFileSpecs(testResultConfiguration))
            {
                if (Directory.Exists(pathPattern))
                {
                    foreach (var file in Directory.GetFiles(pathPattern, "*.*", SearchOption.AllDirectories))
                    {
                        var args = new TestResultLoaderProviderArgs(context, context.Settings.Configuration.PublishTestResults.TestResult, file);
                        if (_testResultLoaderProvider.GetService(args, false) != null)
                            yield return file;
                        else
                        {
                            context.Tracer.LogVerbose($"File does not match to the specified '{context.Settings.Configuration.PublishTestResults.TestResult.FileFormat}' format, skip: {file}");
                        }
                    }
                }
                else
                {
                    yield return pathPattern;
                }
            }
        }

        /// <summary>
        /// A non-blank FilePath takes precedence, and Files is then ignored completely.
        /// </summary>
        private static IEnumerable<string> GetFileSpecs(TestResultConfiguration testResultConfiguration)
        {
            if (!string.IsNullOrWhiteSpace(testResultConfiguration.FilePath))
                yield return testResultConfiguration.FilePath;
            else
            {
                foreach (var fileSpec in testResultConfiguration.Files)
                {
                    yield return fileSpec;
                }
            }
        }

        /// <summary>
        /// Returns null after tracing an error, and Perform treats that as fatal. The steps are:
        /// validate the path, pick a loader, load, remap inconclusive outcomes, fix or check the
        /// matcher, then log the result.
        /// </summary>
        public LocalTestRun LoadTestResultFile(string testResultFilePath, SynchronizationContext context)
        {
            try
            {
                // Wildcard patterns reach this point because GetFilePaths passes non-folder specs
                // through as they are, so they are rejected here with guidance.
                if (testResultFilePath.Contains("*") || testResultFilePath.Contains("?"))
                {
                    throw new BelroDorException("Test result file path cannot contain wildcards. Specify a folder name to process all files of the expected format or list the files explicitly.");
                }

                if (!File.Exists(testResultFilePath))
                {
                    throw new BelroDorException($"Unable to access file '{testResultFilePath}'. Please make sure you specify a path of an existing file.");
                }

                var args = new TestResultLoaderProviderArgs(context, context.Settings.Configuration.PublishTestResults.TestResult,
                    testResultFilePath);
                // Passing true makes a missing loader throw BelroDorServiceNotFoundException,
                // which the first catch below turns into a format hint.
                var testResultLoader = _testResultLoaderProvider.GetService(args, true);

                context.Tracer.TraceTaskStartMessage(this, $"Loading test results from {context.Tracer.GetPathForTrace(testResultFilePath)} using {testResultLoader.ServiceDescription} loader...");

                // Any exception thrown by the loader surfaces wrapped in BelroDorWrapperException.
                var localTestRun = LoadTestResult(testResultLoader, args);

                // Remapping happens before counting and matcher selection, so the matcher sees the
                // adjusted outcomes.
                if (context.Settings.Configuration.PublishTestResults.TreatInconclusiveAs != null)
                {
                    TreatInconclusiveAs(localTestRun, context.Settings.Configuration.PublishTestResults.TreatInconclusiveAs);
                }

                var testResultCount = localTestRun.GetTestResultCount();
                // A file with no results returns without calling SetResultMatcher, so it neither
                // fixes the shared matcher nor is checked against it.
                if (testResultCount == 0)
                {
                    context.Tracer.TraceTaskDoneMessage(this, "No test results found in this file.", TraceHighlight.Warning);
                    return localTestRun;
                }

                // Can throw BelroDorException for a file the earlier matcher cannot process. That
                // exception is caught below and the method returns null.
                SetResultMatcher(localTestRun, context);

                // The description comes from the shared matcher, which may have been chosen for an
                // earlier file.
                context.Tracer.TraceTaskDoneMessage(this, $"Loaded {testResultCount} {_publishTestResultContext.TestRunnerResultMatcher.ServiceDescription} test results.");
                LogTestResult(localTestRun, context.Tracer);
                return localTestRun;
            }
            catch (BelroDorServiceNotFoundException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this,
                    $"Unable to load test results from {context.Tracer.GetPathForTrace(testResultFilePath)}. Try specifying a different result file format using the " +
                    "-f (--testResultFileFormat) option or in the 'publishTestResults/testResult/fileFormat' section of the configuration file. For the available options, use the '-f ?' option or check the available services below.",
                    TraceHighlight.Error, ex);
                return null;
            }
            catch (BelroDorException ex)
            {
                // Covers the wildcard error, the missing-file error, an unknown inconclusive value
                // and an incompatible matcher, all raised above.
                context.Tracer.TraceTaskDoneMessage(this, $"Unable to load test results from {context.Tracer.GetPathForTrace(testResultFilePath)}", TraceHighlight.Error, ex);
                return null;
            }
        }

        /// <summary>
        /// Wraps every loader exception in BelroDorWrapperException, whatever its original type.
        /// </summary>
        private LocalTestRun LoadTestResult(ITestResultLoader testResultLoader, TestResultLoaderProviderArgs args)
        {
            try
            {
                return testResultLoader.LoadTestResult(args);
            }
            catch (Exception ex)
            {
                throw new BelroDorWrapperException(ex);
            }
        }

        /// <summary>
        /// The first file with results picks the matcher through the throwing lookup (true). Every
        /// later file must pass that same matcher's CanProcess check, otherwise loading it fails.
        /// </summary>
        private void SetResultMatcher(LocalTestRun testResult, SynchronizationContext context)
        {
            var args = new TestRunnerResultMatcherArgs(context, testResult);
            if (_publishTestResultContext.TestRunnerResultMatcher == null)
            {
                _publishTestResultContext.TestRunnerResultMatcher = _testResultMatcherProvider.GetService(args, true);
                return;
            }

            if (!_publishTestResultContext.TestRunnerResultMatcher.CanProcess(args))
            {
                throw new BelroDorException("The file format has to be compatible with the format of the previously loaded files (" + _publishTestResultContext.TestRunnerResultMatcher.ServiceDescription+")");
            }
        }

        /// <summary>
        /// Builds an indented tree of definitions, results, steps and inner results, and skips all
        /// of this work unless the diagnostic category is enabled.
        /// </summary>
        private void LogTestResult(LocalTestRun testResult, IBelroDorTracer tracer)
        {
            if (!tracer.IsDiagCategoryEnabled(DiagCategory))
                return;

            var diagText = new StringBuilder();
            diagText.AppendLine("  <TestFrameworkIdentifier>=" + testResult.TestFrameworkIdentifier);
            foreach (var testDefinition in testResult.TestDefinitions)
            {
                diagText.AppendLine($"  - <name>='{testDefinition.Name}', <className>='{testDefinition.ClassName}', <methodName>='{testDefinition.MethodName}', results: {testDefinition.Results.Sum(r => r.GetTestResultCount())}");
                foreach (var result in testDefinition.Results)
                {
                    AppendResult(result, "    ");
                }
            }

            // Recurses into InnerResults, adding two spaces of indent per level. Step lines sit
            // four spaces deeper than their result.
            void AppendResult(TestRunTestResult result, string indent)
            {
                diagText.Append(indent);
                // A null collection is reported as a count of 0, and a null duration prints as an
                // empty value.
                diagText.AppendLine($"=> name: {result.Name}, outcome: {result.Outcome}, attachments: {result.Attachments?.Count ?? 0}, duration[sec]: {result.Duration?.TotalSeconds:0.00}, step results: {result.StepResults?.Count ?? 0}");
                if (result.StepResults != null)
                {
                    foreach (var stepResult in result.StepResults)
                    {
                        diagText.Append(indent + "    ");
                        diagText.AppendLine($"* step outcome: {stepResult.Outcome}, attachments: {stepResult.Attachments?.Count ?? 0}, duration[sec]: {stepResult.Duration?.TotalSeconds:0.00}");
                    }
                }
                if (result.InnerResults != null)
                {
                    foreach (var innerResult in result.InnerResults)
                    {
                        AppendResult(innerResult, indent + "  ");
                    }
                }
            }

            tracer.LogDiag(DiagCategory, diagText.ToString());
        }

        /// <summary>
        /// Enum.TryParse here is case-sensitive and also accepts numeric strings. Only Inconclusive
        /// is remapped; the mapper receives a one-entry dictionary, so every other outcome is left
        /// as it is.
        /// </summary>
        private void TreatInconclusiveAs(LocalTestRun testResult, string treatInconclusiveAsString)
        {
            if (!Enum.TryParse(treatInconclusiveAsString, out TestOutcome treatInconclusiveAs))
            {
                throw new BelroDorException($"Unknown test outcome value ('{treatInconclusiveAsString}') specified for inconclusive tests. The following values are allowed: " +
                    string.Join(", ", Enum.GetNames(typeof(TestOutcome))) + " ");
            }

            var testOutcomeMaper = new LocalTestOutcomeMapper();
            testOutcomeMaper.MapTestOutcome(testResult, new Dictionary<TestOutcome, TestOutcome>{
                                                            {TestOutcome.Inconclusive, treatInconclusiveAs}
                                                        });
        }


        /// <summary>
        /// Only matchers implementing IEnterpriseTestRunnerResultMatcher require a license check.
        /// If no license is present, the type is treated as Invalid. Any type ordered below Paid
        /// fails, and the event and telemetry are recorded before the error is traced.
        /// </summary>
        public bool CheckLicenseType(SynchronizationContext context)
        {
            if (_publishTestResultContext.TestRunnerResultMatcher is IEnterpriseTestRunnerResultMatcher)
            {
                // This comparison relies on the LicenseType enum ordering, where lower values mean
                // weaker license types.
                var licenseType = context.License?.LicenseType ?? LicenseType.Invalid;
                if (licenseType < LicenseType.Paid)
                {
                    EventTracker.TracPublishLimit(licenseType);
                    TelemetryServiceEvents.TrackIntegrationLimit(TelemetryService.Instance, (_publishTestResultContext.TestRunnerResultMatcher as ITestRunnerResultMatcher).ServiceDescription);
                    context.Tracer.TraceTaskDoneMessage(this, $"Your license type does not allow {_publishTestResultContext.TestRunnerResultMatcher.ServiceDescription} integration. Please check plans at https://plans.example/product or contact support@vendor.example.", TraceHighlight.Error);
                    return false;
                }
            }
            return true;
        }
    }
}

/*
 * Loads test results for publishing and stores the merged run, the chosen result matcher and the
 * attachments in the shared PublishTestResultContext. Perform checks that a format is set, then
 * resolves each configured source to a loader. A source no loader takes directly is expanded into
 * files, and each file is tried on its own. Every loaded LocalTestRun goes through
 * LoadTestResultWithLoader, where the first file with results picks the matcher and later files
 * must fit it. The runs are then merged and attachments collected. Any failure to load, or ending
 * up with no runs, returns FailedAndQuit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelroDor.Configuration;
using BelroDor.IO;
using BelroDor.PublishTestResults;
using BelroDor.PublishTestResults.Loaders;
using BelroDor.PublishTestResults.Matchers;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.PublishTestResults
{
    [BelroDorTask(TaskPriority.LoadTestResult)]
    public class LoadTestResultTask : BelroDorTaskBase
    {
        /// <summary>
        /// Receives this task's outputs: the merged LocalTestRun, the TestRunnerResultMatcher and
        /// the AttachmentsWithType list all written below.
        /// </summary>
        private readonly PublishTestResultContext _publishTestResultContext;
        private readonly TestResultLoaderProvider _testResultLoaderProvider;
        private readonly TestResultMatcherProvider _testResultMatcherProvider;
        /// <summary>
        /// Combines the per-source runs into one in MergeTestResults.
        /// </summary>
        private readonly LocalTestRunMerger _localTestRunMerger;

        //HINT: constructor parameters are fulfilled by Dependency Injection (DI)
        public LoadTestResultTask(PublishTestResultContext publishTestResultContext, TestResultLoaderProvider testResultLoaderProvider, TestResultMatcherProvider testResultMatcherProvider, LocalTestRunMerger localTestRunMerger)
        {
            _publishTestResultContext = publishTestResultContext;
            _testResultLoaderProvider = testResultLoaderProvider;
            _testResultMatcherProvider = testResultMatcherProvider;
            _localTestRunMerger = localTestRunMerger;
        }

        public override TaskResult Perform(BelroDor.Synchronization.CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Processing test results...");

            // A format of "?" counts as not specified, so the task stops here before any source is
            // tried and lists the formats the loader provider offers.
            if (context.Settings.Configuration.PublishTestResults.TestResult.ResultFormat == "?")
            {
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.TestResultFormatMissing, $"Test result file format not specified. The result file format can be specified using the -f (--testResultFileFormat) option or in the 'publishTestResults/testResult/fileFormat' section of the configuration file (e.g -f CucumberJavaJUnitXml). Available formats: {Environment.NewLine}" + GetAvailableFormatsMessage());
                return TaskResult.FailedAndQuit;
            }

            // One LocalTestRun is added per successful load, including runs with zero results, so
            // an empty file still counts as loaded for the check further down.
            var localTestRuns = new List<LocalTestRun>();
            // Records every source or expanded file that was tried, only to build the error
            // message when nothing loads; it stays empty when no sources are configured.
            var considered = new List<TestResultSource>();

            // With no sources, a loader is requested for a null source, which succeeds only for a
            // format that can supply its own default input; otherwise this is a configuration
            // error.
            if (context.Settings.Configuration.PublishTestResults.TestResult.Sources.Count == 0)
            {
                if (TryGetLoader(context, null, out var loader))
                {
                    if (!LoadTestResultWithLoader(null, context, loader, localTestRuns))
                    {
                        return TaskResult.FailedAndQuit;
                    }
                }
                else
                {
                    var e = new BelroDorConfigurationException(ConfigErrorCode.TestResultFileMissing, "Either the '--testResultFile' (-r) command line argument must be specified or the 'sources' must be set in 'publishTestResults/testResult' configuration. Invoke 'belrodor help publish-test-results' to see the command line options.");
                    context.Tracer.TraceTaskDoneWithError(this, $"No test result specified and the selected test result format ({context.Settings.Configuration.PublishTestResults.TestResult.ResultFormat}) does not support a default value.", e);
                    return TaskResult.FailedAndQuit;
                }
            }
            else
            {
                var matcher = context.FileSystem.GlobMatcher;
                foreach (var source in context.Settings.Configuration.PublishTestResults.TestResult.Sources)
                {
                    // A source is a glob only when its Value is non-null and the glob matcher says
                    // so; a null Value is never treated as a glob.
                    var isGlob = source.Value != null && matcher.IsGlob(source.Value);
                    if (TryGetLoader(context, source, out var loader)
                        && (!isGlob || loader is IGlobHandlerTestResultLoader))
                    {
                        considered.Add(source);
                        if (!LoadTestResultWithLoader(source, context, loader, localTestRuns))
                        {
                            return TaskResult.FailedAndQuit;
                        }
                    }
                    else
                    {
                        // Expansion covers a single file, every file under a folder, or the files
                        // matching a glob; anything else throws and ends the task.
                        string[] inputFiles;
                        try
                        {
                            inputFiles = ExpandFiles(source, context);
                        }
                        catch (BelroDorException e)
                        {
                            context.Tracer.TraceTaskDoneWithError(this, $"The specified test result '{source.AsPath(context.FileSystem)}' cannot be processed.", e);
                            return TaskResult.FailedAndQuit;
                        }

                        var failedFiles = new List<string>();
                        foreach (var inputFile in inputFiles)
                        {
                            // Each expanded file becomes its own source with BaseFolder ".", so
                            // the loader and the attachment check see one concrete path.
                            var testResultSource = new TestResultSource { Value = inputFile, BaseFolder = "." };
                            considered.Add(testResultSource);

                            // A file that no loader accepts for the selected format is only logged
                            // and skipped; only a failure while loading a file that was accepted
                            // quits the task.
                            if (TryGetLoader(context, testResultSource, out var fileLoader))
                            {
                                if (!LoadTestResultWithLoader(testResultSource, context, fileLoader, localTestRuns))
                                {
                                    return TaskResult.FailedAndQuit;
                                }
                            }
                            else
                            {
                                failedFiles.Add(inputFile);
                                context.Tracer.LogVerbose($"File does not match the specified '{context.Settings.Configuration.PublishTestResults.TestResult.ResultFormat}' format, skip: {inputFile}");
                            }
                        }

                        // Reports only the count here; the skipped file names go to the verbose
                        // log above.
                        if (failedFiles.Count > 0)
                        {
                            context.Tracer.TraceInformation($"The test result folder specifier '{source.Value}' contained {failedFiles.Count} file(s) that could not be processed by the selected format {context.Settings.Configuration.PublishTestResults.TestResult.ResultFormat}. Use --verbose or -v to see skipped files.");
                        }
                    }
                }
            }

            // Reached when nothing loaded, for example when every expanded file was skipped or the
            // folder was empty; the message lists what was considered.
            if (localTestRuns.Count == 0)
            {
                var consideredList = considered.Count == 0
                    ? $"Considered test result(s):{Environment.NewLine}  No test result was specified. The specified format might require at least one test result.{Environment.NewLine}"
                    : $"Considered test result(s):{Environment.NewLine}{string.Join(Environment.NewLine, considered.Select(f => $"  {f.AsPath(context.FileSystem)}"))}{Environment.NewLine}";
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.TestResultNotFound, $"Could not find any test results that match the specified format ({context.Settings.Configuration.PublishTestResults.TestResult.ResultFormat}). Consider specifying a different result file format using the -f (--testResultFileFormat) option or in the 'publishTestResults/testResult/fileFormat' section of the configuration file (e.g -f CucumberJavaJUnitXml). {Environment.NewLine}{consideredList}Available formats: {Environment.NewLine}" + GetAvailableFormatsMessage());
                return TaskResult.FailedAndQuit;
            }

            // The merged run replaces the per-source list from here on; all later checks and
            // attachments use it.
            _publishTestResultContext.LocalTestRun = MergeTestResults(localTestRuns);

            // A run whose loaded files all had zero results passes the check above but fails here,
            // unless PublishEmptyResults allows it.
            if (_publishTestResultContext.LocalTestRun.GetTestResultCount() == 0 && !context.Settings.Configuration.PublishTestResults.PublishEmptyResults)
            {
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.NoTestResult, $"No test results found in any of the processed files. To ignore this error, set 'publishTestResults/publishEmptyResults' to '{Boolean.TrueString.ToLowerInvariant()}'.");
                return TaskResult.FailedAndQuit;
            }

            // Attachments carried by the merged run are added with their Base64 content as
            // "GeneralAttachment", after the per-file "TmiTestRunSummary" attachments added during
            // loading.
            foreach (var file in _publishTestResultContext.LocalTestRun.Attachments)
            {
                _publishTestResultContext.AttachmentsWithType.Add(new GenericTestRunAttachment(file.FileName, file.Base64Content, "GeneralAttachment"));
            }
            
            //Attach files set in config
            foreach (var file in context.Settings.Configuration.PublishTestResults.TestResult.AttachedFiles)
            {
                // Configured files are added by name only, without content, also as
                // "GeneralAttachment".
                _publishTestResultContext.AttachmentsWithType.Add(new GenericTestRunAttachment(file, "GeneralAttachment"));
            }

            // Runs after the shared context is fully filled; Completed is returned only when this
            // check also passes.
            if (!CheckLicenseType(context))
            {
                return TaskResult.FailedAndQuit;
            }

            return TaskResult.Completed;
        }

        /// <summary>
        /// Checks in a fixed order: null path gives no files, then an existing file, then an
        /// existing folder searched recursively, then a glob, and otherwise it throws PathNotFound.
        /// Because the file and folder checks come first, a real path is never read as a glob. An
        /// empty folder or a glob with no matches only warns and returns an empty array. The caller
        /// then tries no files, which can lead to TestResultNotFound.
        /// </summary>
        private string[] ExpandFiles(TestResultSource source, Synchronization.CommandContext context)
        {
            var fs = context.FileSystem;
            var sourcePath = source.AsPath(context.FileSystem);

            if (sourcePath == null)
            { 
                return Array.Empty<string>();
            }

            var fullPath = fs.Path.GetFullPath(sourcePath);

            if (fs.File.Exists(fullPath))
            {
                return new[] { fullPath };
            }
            
            if (fs.Directory.Exists(fullPath))
            {
                var result = fs.Directory.EnumerateFiles(fullPath, "*.*", SearchOption.AllDirectories).ToArray();

                if (result.Length == 0)
                {
                    context.Tracer.TraceWarning(WarningCode.TestResultMissingFiles, $"The specified test result '{fullPath}' is an empty folder.");
                }

                return result;
            }

            // The glob test uses the raw Value, not the resolved path, and matches under the
            // source's BaseFolder or, when that is null, the settings' base folder.
            if (fs.GlobMatcher.IsGlob(source.Value))
            {
                var baseFolder = source.BaseFolder ?? context.Settings.BaseFolder;

                var result = fs.GlobMatcher.GetFiles(baseFolder, source.Value, true, true);

                if (result.Length == 0)
                {
                    context.Tracer.TraceWarning(WarningCode.TestResultMissingFiles, $"The specified test result pattern '{source.Value}' did not match any files in base folder '{baseFolder}'. For supported glob patterns, please check https://docs.example/glob-patterns.");
                }

                return result;
            }

            throw new BelroDorException(ErrorCode.PathNotFound, $"Unable to access path '{fullPath}'. The file or folder does not exist. Please make sure you specify a path of an existing file or folder.");
        }

        /// <summary>
        /// Lists every loader the provider offers; used here only to build the "Available formats"
        /// text.
        /// </summary>
        public static IEnumerable<ITestResultLoader> GetAvailableLoaders(TestResultLoaderProvider provider)
        {
            return provider.GetServices();
        }

        /// <summary>
        /// One line per loader, each indented by two spaces, joined with the platform newline.
        /// </summary>
        private string GetAvailableFormatsMessage()
        {
            return string.Join(Environment.NewLine, GetAvailableLoaders(_testResultLoaderProvider).Select(s => $"  {s.ServiceDescription}"));
        }

        /// <summary>
        /// Builds the same args the load itself uses, including a possibly null source, and reports
        /// success only when the provider returns a non-null loader.
        /// </summary>
        private bool TryGetLoader(BelroDor.Synchronization.CommandContext context, TestResultSource testResultSource, out ITestResultLoader loader)
        {
            var args = new TestResultLoaderProviderArgs(context, context.Settings.Configuration.PublishTestResults.TestResult, testResultSource);
            loader = _testResultLoaderProvider.GetService(args, false);
            return loader != null;
        }

        /// <summary>
        /// Telemetry is sent only when more than one run was loaded; a single run is still passed
        /// through the merger.
        /// </summary>
        LocalTestRun MergeTestResults(List<LocalTestRun> localTestRuns)
        {
            var result = _localTestRunMerger.Merge(localTestRuns);

            if (localTestRuns.Count > 1)
            {
                TelemetryServiceEvents.TrackMultipleTestResults(TelemetryService.Instance, localTestRuns.Count);
            }

            return result;
        }

        /// <summary>
        /// Returns false only when loading failed, in which case the error is already traced and
        /// nothing is added. When the source is an existing file, that file is also attached as
        /// "TmiTestRunSummary". A null default source, or a glob handed to a glob-capable loader,
        /// adds no such attachment.
        /// </summary>
        private bool LoadTestResultWithLoader(TestResultSource testResultSource, BelroDor.Synchronization.CommandContext context, ITestResultLoader testResultLoader, List<LocalTestRun> localTestRuns)
        {
            var localTestRun = LoadTestResultWithLoader(testResultSource, context, testResultLoader);

            if (localTestRun == null)
            {
                return false;
            }

            localTestRuns.Add(localTestRun);

            if (testResultSource != null && context.FileSystem.File.Exists(testResultSource.AsPath(context.FileSystem)))
            {
                _publishTestResultContext.AttachmentsWithType.Add(new GenericTestRunAttachment(testResultSource.AsPath(context.FileSystem), "TmiTestRunSummary"));
            }

            return true;
        }

        /// <summary>
        /// Returns null only when a BelroDorException is caught. That includes MultipleFormats from
        /// SetResultMatcher and InvalidTestOutcome from TreatInconclusiveAs. Each such error is
        /// wrapped as TestResultLoadError with the source value, or "&lt;default&gt;" for a null
        /// source, and traced.
        /// </summary>
        private LocalTestRun LoadTestResultWithLoader(TestResultSource testResultSource, BelroDor.Synchronization.CommandContext context, ITestResultLoader testResultLoader)
        {
            try
            {
                var args = new TestResultLoaderProviderArgs(context, context.Settings.Configuration.PublishTestResults.TestResult, testResultSource);

                context.Tracer.TraceTaskStartMessage(this, "Loading test results from " + (testResultSource?.Value ?? "<default>") + $" using {testResultLoader.ServiceDescription} loader...");

                var localTestRun = LoadTestResult(testResultLoader, args);

                // The inconclusive mapping is applied before counting and before the matcher is
                // chosen, so those steps see the mapped outcomes.
                if (context.Settings.Configuration.PublishTestResults.TreatInconclusiveAs != null)
                {
                    TreatInconclusiveAs(localTestRun, context.Settings.Configuration.PublishTestResults.TreatInconclusiveAs);
                }

                var resultCount = localTestRun.GetTestResultCount();
                
                context.Tracer.LogDiag("TestResult", string.Format("Local test run loaded. Test framework identifier: '{0}', result count: {1}", localTestRun.TestFrameworkIdentifier, resultCount), null);

                if (resultCount == 0)
                {
                    // An empty file sets NoResultsMatcher only while no matcher is chosen, and
                    // returns before SetResultMatcher runs, so no framework-based matcher is
                    // chosen from a file without results.
                    _publishTestResultContext.TestRunnerResultMatcher ??= new NoResultsMatcher();
                    context.Tracer.TraceTaskDoneMessage(this, "No test results found in this file.", TraceHighlight.Warning);
                    return localTestRun;
                }

                // May replace an earlier NoResultsMatcher, or throw MultipleFormats when this run
                // does not fit the matcher already chosen.
                SetResultMatcher(localTestRun, context);

                context.Tracer.TraceTaskDoneMessage(this, string.Format("Loaded {0} {1} test results.", resultCount, _publishTestResultContext.TestRunnerResultMatcher.ServiceDescription), TraceHighlight.Success);

                // Runs only for files with results; the diagnostic dump is skipped for empty
                // files.
                LogTestResult(localTestRun, context.Tracer);
                
                return localTestRun;
            }
            catch (BelroDorException ae)
            {
                var e = new BelroDorException(ErrorCode.TestResultLoadError, "Unable to load test results from " + (testResultSource?.Value ?? "<default>"), ae);
                context.Tracer.TraceTaskDoneWithError(this, null, e);
                return null;
            }
        }

        private LocalTestRun LoadTestResult(ITestResultLoader testResultLoader, TestResultLoaderProviderArgs args)
        {
            try
            {
                return testResultLoader.LoadTestResult(args);
            }
            catch (Exception e)
            {
                // Any loader failure is rethrown as BelroDorWrapperException, so callers see one
                // exception type that keeps the original as its inner exception.
                throw new BelroDorWrapperException(e);
            }
        }

        private void SetResultMatcher(LocalTestRun localTestRun, BelroDor.Synchronization.CommandContext context)
        {
            // Possibility to override test framework identifier manually via test run settings
            if (context.Settings.Configuration.PublishTestResults.TestRunSettings.TryGetValue("TestFrameworkIdentifierOverride", out var testFrameworkIdentifierObj))
            {
                // Only a string value overrides the identifier; a value of another type is ignored
                // without a message. The override is applied before the matcher args are built, so
                // it decides which matcher is picked or checked.
                if (testFrameworkIdentifierObj is string testFrameworkIdentifierOverride)
                {
                    localTestRun.TestFrameworkIdentifier = testFrameworkIdentifierOverride;
                }
            }

            var args = new TestRunnerResultMatcherArgs(context, localTestRun);
            // The first file that has results picks the matcher for the whole run, in place of the
            // NoResultsMatcher of an empty file before it. Every later file must be accepted by
            // that same matcher. Otherwise the MultipleFormats error is caught below as a load
            // error, and the task quits.
            if (_publishTestResultContext.TestRunnerResultMatcher is null or NoResultsMatcher)
            {
                _publishTestResultContext.TestRunnerResultMatcher = _testResultMatcherProvider.GetService(args, true);
            }
            else if (!_publishTestResultContext.TestRunnerResultMatcher.CanProcess(args))
            {
                throw new BelroDorException(ErrorCode.MultipleFormats, "The file format has to be compatible with the format of the previously loaded files (" + _publishTestResultContext.TestRunnerResultMatcher.ServiceDescription + ")");
            }
        }
        
        /// <summary>
        /// Returns at once when the "TestResult" diag category is off, so no text is built.
        /// Otherwise it writes one header line, then one line per top-level result followed by its
        /// nested detail. For example, a top-level result starts with "  - ", its own line with "
        /// =&gt;", its steps with "        *", and an inner result with "      =&gt;".
        /// </summary>
        private void LogTestResult(LocalTestRun localTestRun, IBelroDorTracer tracer)
        {
            if (!tracer.IsDiagCategoryEnabled("TestResult"))
            {
                return;
            }

            var diagText = new StringBuilder();

            // Recursive helper: each level of inner results is indented two more spaces, and step
            // lines four more than their result.
            void AppendResult(LocalTestResult result, string indent)
            {
                diagText.Append(indent);

                var properties = result.GetProperties().ToArray();
                // Gives an empty string when there are no properties; otherwise ", properties: "
                // followed by comma-joined key=value pairs.
                var propText = properties.Any() ? $", properties: {string.Join(",", properties.Select(p => $"{p.Key}={p.Value}"))}" : "";

                // A null Duration passes a null format argument, which prints as empty text rather
                // than a number.
                diagText.AppendLine(string.Format("=> name: '{0}'{1}, outcome: {2}, attachments: {3}, duration[sec]: {4:0.00}, step results: {5}", result.GetName(), propText, result.Outcome, result.Attachments.Count, result.Duration?.TotalSeconds, result.StepResults.Count));

                foreach (var stepResult in result.StepResults)
                {
                    diagText.Append(indent + "    ");
                    // Step attachments may be null and are then reported as 0.
                    diagText.AppendLine(string.Format("* step outcome: {0}, attachments: {1}, duration[sec]: {2:0.00}", stepResult.Outcome, stepResult.Attachments?.Count ?? 0, stepResult.Duration?.TotalSeconds));
                }

                foreach (var innerResult in result.InnerResults)
                {
                    AppendResult(innerResult, indent + "  ");
                }
            }

            diagText.AppendLine($"  <TestFrameworkIdentifier>:{localTestRun.TestFrameworkIdentifier}, <Name>:{localTestRun.Name}");
            foreach (var result in localTestRun.TestResults)
            {
                diagText.AppendLine($"  - <name>: '{result.GetTestName()}', <className>: '{result.ClassName}', <methodName>: '{result.MethodName}', results: {result.GetTestResultCount()}");
                AppendResult(result, "    ");
            }

            tracer.LogDiag("TestResult", diagText.ToString());
        }

        /// <summary>
        /// Parses the configured outcome name with Enum.TryParse, which is case-sensitive here and
        /// also accepts a numeric string. An unknown name throws InvalidTestOutcome, which the
        /// caller turns into a load error for that source. For example, "Failed" maps every
        /// Inconclusive outcome in the run to Failed, and no other outcome is changed.
        /// </summary>
        private void TreatInconclusiveAs(LocalTestRun testResult, string treatInconclusiveAsString)
        {
            if (!Enum.TryParse<TestOutcome>(treatInconclusiveAsString, out var treatInconclusiveAs))
            {
                throw new BelroDorException(ErrorCode.InvalidTestOutcome, $"Unknown test outcome value ('{treatInconclusiveAsString}') specified for inconclusive tests. The following values are allowed: {String.Join(", ", Enum.GetNames(typeof(TestOutcome)))}.");
            }

            var mapper = new LocalTestOutcomeMapper();
            mapper.MapTestOutcome(testResult, new Dictionary<TestOutcome, TestOutcome>() { { TestOutcome.Inconclusive, treatInconclusiveAs } });
        }
    }
}

/*
 * Turns an NUnit 3 style XML result file into a LocalTestRun. CanProcess gates on the configured
 * format and an .xml extension. LoadTestResult reads the text, deserializes the test-run root, and
 * takes the start and finish times from it. Suites are walked depth first, and each test case
 * becomes a LocalTestResult with the machine name of the nearest enclosing suite that has an
 * environment element. Attachment paths are resolved against the result file's folder, and the
 * files are read from disk and embedded as base64: suite attachments go on the run, case
 * attachments on the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using BelroDor.IO;
using BelroDor.SpecFlow;
using BelroDor.Tracing;
using BelroDor.Utils;
using Path = BelroDor.IO.Path;

namespace BelroDor.PublishTestResults.Loaders
{
    public abstract class NUnit3XmlResultLoaderBase : ITestResultLoader
    {
        private readonly IStdOutStepResultParser _stdOutStepResultParser;
        private readonly string _formatSpecifier;

        protected abstract string TestFrameworkIdentifier { get; }
        public abstract string ServiceDescription { get; }

        /// <summary>
        /// The parameters share the field names, so this. is needed to assign the fields rather
        /// than the parameters themselves.
        /// </summary>
        protected NUnit3XmlResultLoaderBase(IStdOutStepResultParser _stdOutStepResultParser, string _formatSpecifier)
        {
            this._stdOutStepResultParser = _stdOutStepResultParser;
            this._formatSpecifier = _formatSpecifier;
        }

        public virtual bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsResultFormat(_formatSpecifier) && ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        public virtual LocalTestRun? LoadTestResult(TestResultLoaderProviderArgs args)
        {
            string xmlContent = args.CommandContext.FileSystem.File.ReadAllText(args.TestResultFilePath);
            return LoadTestResult(xmlContent, args);
        }

        public LocalTestRun LoadTestResult(string xmlContent, TestResultLoaderProviderArgs args)
        {
            var testResult = Deserialize(xmlContent);
            var localTestRun = new LocalTestRun
            {
                Name = null,
                StartTime = GetTime(testResult.StartTime),
                FinishTime = GetTime(testResult.EndTime),
                TestFrameworkIdentifier = TestFrameworkIdentifier
            };

            // Starts with no environment; each suite supplies or inherits one as the recursion
            // descends.
            LoadTestSuites(testResult.TestSuites, localTestRun, null, args);

            return localTestRun;
        }

        /// <summary>
        /// Base for relative attachment paths: the folder of the result file, made absolute first
        /// so a relative result path such as out/results.xml still yields a full folder. Returns
        /// null for an empty path, and relative attachments are then skipped with a warning.
        /// </summary>
        protected virtual string? GetAttachmentBaseFolder(TestResultLoaderProviderArgs args)
        {
            if (string.IsNullOrEmpty(args.TestResultFilePath))
            {
                return null;
            }

            var fullPath = args.CommandContext.FileSystem.Path.GetFullPath(args.TestResultFilePath);
            return Path.GetDirectoryName(fullPath);
        }

        /// <summary>
        /// For each suite: nested suites first, then its own cases, then its attachments on the
        /// run, so nested results precede the outer suite's cases in TestResults.
        /// </summary>
        private void LoadTestSuites(List<NUnitTestSuite> testSuites, LocalTestRun localTestRun, NUnitEnvironment? environment, TestResultLoaderProviderArgs args)
        {
            foreach (NUnitTestSuite testSuite in testSuites)
            {
                // The nearest environment wins: a suite's own element overrides the inherited one,
                // and its children inherit whichever is chosen.
                var testSuiteEnvironment = testSuite.Environment ?? environment;
                LoadTestSuites(testSuite.TestSuites, localTestRun, testSuiteEnvironment, args);

                foreach (NUnitTestCase testCase in testSuite.TestCases)
                {
                    var localTestResult = LoadTestCaseResult(testCase, testSuiteEnvironment, args);
                    localTestRun.TestResults.Add(localTestResult);
                }

                // The ?? covers a null list; each attachment that resolves to an existing file is
                // added to the run-level attachments.
                foreach (var attachment in testSuite.Attachments ?? new List<NUnitAttachment>())
                {
                    HandleAttachment(attachment, localTestRun.Attachments, args);
                }
            }
        }

        protected virtual LocalTestResult LoadTestCaseResult(NUnitTestCase testCase, NUnitEnvironment? environment, TestResultLoaderProviderArgs args)
        {
            var result = new LocalTestResult
            {
                Outcome = GetOutcome(testCase.Result, args.Tracer),
                ErrorMessage = testCase.Failure?.Message,
                ErrorStackTrace = testCase.Failure?.StackTrace,
                StdOut = testCase.Output,
                Duration = GetDuration(testCase.Duration),
                StartTime = GetTime(testCase.StartTime),
                EndTime = GetTime(testCase.EndTime),
                ComputerName = environment?.MachineName,
                Name = testCase.Name,
                ClassName = testCase.ClassName,
                MethodName = testCase.MethodName

            };

            // Falls back to an empty list when the parser is null or returns null.
            result.StepResults = _stdOutStepResultParser?.GetStepResults(result.StdOut) ?? new List<TestRunTestStepResult>();

            foreach (var attachment in testCase.Attachments ?? new List<NUnitAttachment>())
            {
                HandleAttachment(attachment, result.Attachments, args);
            }

            return result;
        }

        /// <summary>
        /// Empty paths are skipped silently, relative paths are joined to the base folder, and a
        /// missing file only logs a warning. Example: with results in /out and filePath
        /// shots/a.png, the file /out/shots/a.png is read whole and stored with FileName a.png.
        /// </summary>
        private void HandleAttachment(NUnitAttachment attachment, List<TestRunAttachment> resultAttachments, TestResultLoaderProviderArgs args)
        {
            var attachmentFilePath = attachment.FilePath;
            if (string.IsNullOrEmpty(attachmentFilePath))
            {
                return;
            }
            // Computed for every attachment, rooted or not, though only relative paths use it.
            var baseFolder = GetAttachmentBaseFolder(args);
            if (!Path.IsPathRooted(attachmentFilePath))
            {
                if (baseFolder == null)
                {
                    args.Tracer.TraceWarning(WarningCode.LoaderUnableToResolveFindAttachmentBaseFolderUnknown, $"Unable to find attachment file '{attachmentFilePath}' because the base folder is unknown. Ignored.");
                    return;
                }
                attachmentFilePath = Path.Combine(baseFolder, attachmentFilePath);
            }

            if (!args.CommandContext.FileSystem.File.Exists(attachmentFilePath))
            {
                args.Tracer.TraceWarning(WarningCode.LoaderNUnitXmlUnableToFindAttachment, $"Unable to find attachment file '{attachmentFilePath}'. Ignored.");
                return;
            }

            // Loads the whole file into memory; Base64FormattingOptions.None keeps the encoded
            // text on one line.
            var base64Content = Convert.ToBase64String(args.CommandContext.FileSystem.File.ReadAllBytes(attachmentFilePath), Base64FormattingOptions.None);

            resultAttachments.Add(new TestRunAttachment
            {
                FileName = Path.GetFileName(attachmentFilePath),
                Base64Content = base64Content,
                Description = string.IsNullOrWhiteSpace(attachment.Description) ? null : attachment.Description
            });
        }

        /// <summary>
        /// Duration is seconds as a decimal, e.g. "0.5" gives 500 ms; parsed with the invariant
        /// culture.
        /// </summary>
        private TimeSpan? GetDuration(string? duration)
        {
            // NumberStyles.Float takes a sign, a decimal point and an exponent, so "2.5E-1" gives
            // 250 ms; text with a thousands separator gives null.
            if (string.IsNullOrEmpty(duration) || !double.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out double durationNum))
            {
                return null;
            }

            return TimeSpan.FromSeconds(durationNum);
        }

        protected virtual TestOutcome GetOutcome(string? testCaseResult, IBelroDorTracer tracer)
        {
            // Only passed, failed and inconclusive are matched directly, in any letter case; other
            // values such as Skipped go to the enum-name fallback below.
            var result = testCaseResult?.ToLowerInvariant() switch
            {
                "passed" => TestOutcome.Passed,
                "failed" => TestOutcome.Failed,
                "inconclusive" => TestOutcome.Inconclusive,
                _ => (TestOutcome?)null
            };
            if (result != null)
            {
                return result.Value;
            }

            // Accepts a value spelled like a TestOutcome member, case-insensitively after
            // trimming.
            if (testCaseResult != null && Enum.TryParse(testCaseResult.Trim(), true, out TestOutcome knownOutcome))
            {
                return knownOutcome;
            }

            tracer.TraceWarning(WarningCode.LoaderUnknownNUnit3XmlOutcome, $"Unknown outcome in result file: '{testCaseResult}', will be treated as 'NotExecuted'");
            return TestOutcome.Unknown;
        }

        private DateTimeOffset? GetTime(string? timestamp)
        {
            // A null provider means the current culture. AssumeUniversal reads a timestamp with no
            // offset as UTC, while one with an explicit offset keeps it. Missing or unparseable
            // text gives null.
            if (string.IsNullOrEmpty(timestamp) || !DateTimeOffset.TryParse(timestamp, null, DateTimeStyles.AssumeUniversal, out var timeStampValue))
            {
                return null;
            }

            return timeStampValue;
        }

        private NUnitTestRun Deserialize(string xmlContent)
        {
            try
            {
                // Creates a new serializer on each call; the reader ignores DTDs and resolves no
                // external resources.
                var serializer = new XmlSerializer(typeof(NUnitTestRun));
                var reader = XmlReader.Create(new StringReader(xmlContent), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
                return (NUnitTestRun)serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                throw new BelroDorException(ErrorCode.NUnit3XmlResultLoaderUnableToParse, $"Unable to parse test result file: {ex.Message}", ex);
            }
        }

        [XmlType("test-run")]
        public class NUnitTestRun
        {
            [XmlAttribute("start-time")]
            public string? StartTime { get; set; }

            [XmlAttribute("end-time")]
            public string? EndTime { get; set; }

            [XmlElement("test-suite")]
            public List<NUnitTestSuite> TestSuites { get; set; } = new List<NUnitTestSuite>();
        }

        [XmlType("property")]
        public class NUnitProperty
        {
            [XmlAttribute("name")]
            public string? Name { get; set; }

            [XmlAttribute("value")]
            public string? Value { get; set; }
        }

        [XmlType("test-suite")]
        public class NUnitTestSuite
        {
            /// <summary>
            /// Optional; when absent, the suite inherits its parent's environment in
            /// LoadTestSuites.
            /// </summary>
            [XmlElement("environment")]
            public NUnitEnvironment? Environment { get; set; }

            [XmlElement("test-suite")]
            public List<NUnitTestSuite> TestSuites { get; set; } = new List<NUnitTestSuite>();

            [XmlElement("test-case")]
            public List<NUnitTestCase> TestCases { get; set; } = new List<NUnitTestCase>();

            /// <summary>
            /// Items of the attachments element; LoadTestSuites adds them to the run's attachments.
            /// </summary>
            [XmlArray("attachments")]
            public List<NUnitAttachment> Attachments { get; set; } = new List<NUnitAttachment>();
        }

        public class NUnitTestCase
        {
            [XmlAttribute("name")]
            public string? Name { get; set; }

            [XmlAttribute("classname")]
            public string? ClassName { get; set; }

            [XmlAttribute("methodname")]
            public string? MethodName { get; set; }

            [XmlAttribute("result")]
            public string? Result { get; set; }

            [XmlAttribute("start-time")]
            public string? StartTime { get; set; }

            [XmlAttribute("end-time")]
            public string? EndTime { get; set; }

            [XmlAttribute("duration")]
            public string? Duration { get; set; }

            [XmlElement("output")]
            public string? Output { get; set; }

            [XmlElement("failure")]
            public NUnitFailure? Failure { get; set; }

            [XmlArray("properties")]
            public List<NUnitProperty> Properties { get; set; } = new List<NUnitProperty>();

            [XmlArray("attachments")]
            public List<NUnitAttachment> Attachments { get; set; } = new List<NUnitAttachment>();
        }

        public class NUnitFailure
        {
            [XmlElement("message")]
            public string? Message { get; set; }

            [XmlElement("stack-trace")]
            public string? StackTrace { get; set; }
        }

        public class NUnitEnvironment
        {
            [XmlAttribute("machine-name")]
            public string? MachineName { get; set; }
        }

        [XmlType("attachment")]
        public class NUnitAttachment
        {
            /// <summary>
            /// Used as given when rooted; a relative path is joined to the result file's folder.
            /// </summary>
            [XmlElement("filePath")]
            public string? FilePath { get; set; }

            [XmlElement("description")]
            public string? Description { get; set; }
        }
    }
}

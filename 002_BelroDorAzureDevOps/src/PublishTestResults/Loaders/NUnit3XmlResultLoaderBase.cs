/*
 * Turns an NUnit 3 style XML result file into a LocalTestRun, with subclasses supplying the
 * framework identifier and format specifier. XmlSerializer maps the text onto the nested NUnit*
 * classes, then LoadTestSuites walks the suites recursively and creates one definition with one
 * result per test case. Times, durations and outcomes are parsed leniently and yield null or
 * Unknown instead of failing, while an unreadable document is wrapped in BelroDorException. Step
 * results come from the injected parser applied to each case's output text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BelroDor.AzureDevOps.SpecFlow;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public abstract class NUnit3XmlResultLoaderBase : ITestResultLoader
    {
        /// <summary>
        /// Parses step results out of each test case's output text; supplied by the subclass
        /// constructor.
        /// </summary>
        private readonly IStdOutStepResultParser _specFlowStepResultParser;
        /// <summary>
        /// Value the configured file format must match for CanProcess to accept a file.
        /// </summary>
        private readonly string _formatSpecifier;

        protected abstract string TestFrameworkIdentifier { get; }
        public abstract string ServiceDescription { get; }

        protected NUnit3XmlResultLoaderBase(IStdOutStepResultParser specFlowStepResultParser, string formatSpecifier)
        {
            _specFlowStepResultParser = specFlowStepResultParser;
            _formatSpecifier = formatSpecifier;
        }

        public virtual bool CanProcess(TestResultLoaderProviderArgs args)
        {
            // Both the configured format and a .xml extension in any case are required; a matching
            // format on a .trx file is refused.
            return args.TestResultConfiguration.IsFileFormat(_formatSpecifier) && ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        public virtual LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
        {
            var xmlContent = File.ReadAllText(args.TestResultFilePath);
            return LoadTestResult(xmlContent, args);
        }

        public LocalTestRun LoadTestResult(string xmlContent, TestResultLoaderProviderArgs args)
        {
            var nunitTestRun = Deserialize(xmlContent);

            // Name is set to null; only the start and end times of the root element are read for
            // the run itself.
            var testRun = new LocalTestRun
            {
                Name = null,
                StartTime = GetTime(nunitTestRun.StartTime),
                FinishTime = GetTime(nunitTestRun.EndTime),
                TestFrameworkIdentifier = TestFrameworkIdentifier
            };
            LoadTestSuites(nunitTestRun.TestSuites, testRun, null, args.Tracer);

            return testRun;
        }

        private void LoadTestSuites(List<NUnitTestSuite> testSuites, LocalTestRun result, NUnitEnvironment environment, IBelroDorTracer tracer)
        {
            foreach (var testSuite in testSuites)
            {
                // A suite's own environment element wins, otherwise the nearest ancestor's is
                // inherited, so a machine name given on an outer suite reaches test cases in
                // nested suites.
                var suiteEnvironment = testSuite.Environment ?? environment;
                // Nested suites are handled before this suite's own test cases, so deeper cases
                // are added to the run first.
                LoadTestSuites(testSuite.TestSuites, result, suiteEnvironment, tracer);

                foreach (var testCase in testSuite.TestCases)
                {
                    var testRunResult = new TestRunTestResult
                    {
                        Outcome = GetOutcome(testCase.Result, tracer),
                        ErrorMessage = testCase.Failure?.Message,
                        ErrorStackTrace = testCase.Failure?.StackTrace,
                        StdOut = testCase.Output,
                        Duration = GetDuration(testCase.Duration),
                        StartTime = GetTime(testCase.StartTime),
                        EndTime = GetTime(testCase.EndTime),
                        ComputerName = suiteEnvironment?.MachineName,
                        Name = testCase.Name
                    };
                    // Step results are parsed from the raw output text; a case without an output
                    // element passes null to the parser.
                    testRunResult.StepResults = _specFlowStepResultParser.GetStepResults(testRunResult.StdOut);

                    // Description comes from the first property named exactly 'Description'
                    // (case-sensitive), or null if there is none.
                    var testDefinition = new TestRunTestDefinition
                    {
                        Name = testCase.Name,
                        ClassName = testCase.ClassName,
                        MethodName = testCase.MethodName,
                        Description = testCase.Properties.FirstOrDefault(p => p.Name == "Description")?.Value
                    };
                    // Each test case becomes its own definition with a single result; cases with
                    // the same name are not merged.
                    testDefinition.Results.Add(testRunResult);

                    result.TestDefinitions.Add(testDefinition);
                }
            }
        }

        /// <summary>
        /// Duration is in seconds and parsed with the invariant culture, e.g. '1.5' gives 1.5
        /// seconds; empty or unparseable text gives null.
        /// </summary>
        private TimeSpan? GetDuration(string duration)
        {
            if (string.IsNullOrEmpty(duration) || !double.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out var se))
            {
                return null;
            }

            return TimeSpan.FromSeconds(se);
        }

        /// <summary>
        /// Known NUnit words are matched case-insensitively first. Anything else is tried as a
        /// TestOutcome name after trimming, and a null or unrecognised value is traced and mapped
        /// to Unknown.
        /// </summary>
        private TestOutcome GetOutcome(string testCaseResult, IBelroDorTracer tracer)
        {
            switch (testCaseResult?.ToLowerInvariant())
            {
                case "passed":
                    return TestOutcome.Passed;
                case "failed":
                    return TestOutcome.Failed;
                case "inconclusive":
                    return TestOutcome.Inconclusive;
            }

            if (testCaseResult != null && Enum.TryParse(testCaseResult.Trim(), true, out TestOutcome outcome))
            {
                return outcome;
            }

            tracer?.TraceWarning($"Unknown outcome in result file: '{testCaseResult}', will be treated as 'NotExecuted'");
            return TestOutcome.Unknown;
        }

        /// <summary>
        /// Parsed with DateTime.TryParse under the current culture; empty or unparseable timestamps
        /// give null rather than an exception.
        /// </summary>
        private DateTime? GetTime(string timestamp)
        {
            if (string.IsNullOrEmpty(timestamp) || !DateTime.TryParse(timestamp, out var timestampTyped))
            {
                return null;
            }

            return timestampTyped;
        }

        /// <summary>
        /// Any deserialization error, malformed XML included, is rethrown as BelroDorException
        /// carrying the inner message and keeping the original as inner exception.
        /// </summary>
        private NUnitTestRun Deserialize(string xmlContent)
        {
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(NUnitTestRun));

                var reader = new StringReader(xmlContent);
                return (NUnitTestRun)xmlSerializer.Deserialize(reader);
            }
            catch (Exception e)
            {
                throw new BelroDorException("Unable to parse test result file: " + e.Message, e);
            }
        }

        /// <summary>
        /// Root element mapping; only start-time, end-time and top-level test-suite children are
        /// read, and the serializer ignores other content.
        /// </summary>
        [XmlType("test-run")]
        public class NUnitTestRun
        {
            [XmlAttribute("start-time")]
            public string StartTime { get; set; }

            [XmlAttribute("end-time")]
            public string EndTime { get; set; }

            [XmlElement("test-suite")]
            public List<NUnitTestSuite> TestSuites { get; set; } = new List<NUnitTestSuite>();
        }

        [XmlType("property")]
        public class NUnitProperty
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("value")]
            public string Value { get; set; }
        }

        /// <summary>
        /// Suites can nest. Both lists start empty, so the recursive walk never meets null when an
        /// element is absent.
        /// </summary>
        [XmlType("test-suite")]
        public class NUnitTestSuite
        {
            [XmlElement("environment")]
            public NUnitEnvironment Environment { get; set; }

            [XmlElement("test-suite")]
            public List<NUnitTestSuite> TestSuites { get; set; } = new List<NUnitTestSuite>();

            [XmlElement("test-case")]
            public List<NUnitTestCase> TestCases { get; set; } = new List<NUnitTestCase>();
        }

        /// <summary>
        /// Maps a test-case element; times and duration stay strings here and are converted by the
        /// loader's parsing methods.
        /// </summary>
        public class NUnitTestCase
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("classname")]
            public string ClassName { get; set; }

            [XmlAttribute("methodname")]
            public string MethodName { get; set; }

            [XmlAttribute("result")]
            public string Result { get; set; }

            [XmlAttribute("start-time")]
            public string StartTime { get; set; }

            [XmlAttribute("end-time")]
            public string EndTime { get; set; }

            [XmlAttribute("duration")]
            public string Duration { get; set; }

            [XmlElement("output")]
            public string Output { get; set; }

            [XmlElement("failure")]
            public NUnitFailure Failure { get; set; }

            /// <summary>
            /// Reads property elements wrapped in a properties element; the Description property
            /// feeds the test definition.
            /// </summary>
            [XmlArray("properties")]
            public List<NUnitProperty> Properties { get; set; } = new List<NUnitProperty>();
        }

        public class NUnitFailure
        {
            [XmlElement("message")]
            public string Message { get; set; }

            [XmlElement("stack-trace")]
            public string StackTrace { get; set; }
        }
        public class NUnitEnvironment
        {
            [XmlAttribute("machine-name")]
            public string MachineName { get; set; }
        }
    }
}

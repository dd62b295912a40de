/*
 * Reads an NUnit XML result file into a LocalTestRun. XmlSerializer first turns the text into the
 * nested classes below; suites are then walked recursively, and each test case becomes one test
 * definition holding exactly one result. Run times come from the root element, and machine names
 * come from the nearest enclosing suite's environment. Unparseable times and durations become null
 * instead of failing, and an unknown outcome is traced as a warning. AdapterTypeName is virtual,
 * so a subclass can override the adapter stamped on every definition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Loaders
{
    public class NUnitXmlResultLoader : ITestResultLoader
    {
        private readonly BelroDorTracer _tracer;

        protected virtual string AdapterTypeName => "executor://nunit-runner/";

        public string Name => "NUnit XML Result";

        public NUnitXmlResultLoader(BelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public LocalTestRun LoadTestResult(string resultFilePath)
        {
            var xmlContent = File.ReadAllText(resultFilePath);
            // Parsing happens before anything is built, so a malformed file fails with a
            // BelroDorException and no partial run is returned.
            var rootElement = Deserialize(xmlContent);

            var result = new LocalTestRun
            {
                StartTime = GetTime(rootElement.StartTime),
                FinishTime = GetTime(rootElement.EndTime)
            };

            LoadTestSuites(rootElement.TestSuites, result, null);

            return result;
        }

        /// <summary>
        /// Traversal is depth first: nested suites are handled before the suite's own test cases,
        /// so definitions from inner suites come first in the run's list. A suite without an
        /// environment element inherits the one passed down from its nearest ancestor; at the top
        /// level that is null, which leaves the machine name null.
        /// </summary>
        private void LoadTestSuites(List<NUnitTestSuite> testSuites, LocalTestRun result, NUnitEnvironment environment)
        {
            foreach (var testSuite in testSuites)
            {
                var suiteEnvironment = testSuite.Environment ?? environment;
                LoadTestSuites(testSuite.TestSuites, result, suiteEnvironment);

                foreach (var testCase in testSuite.TestCases)
                {
                    // A fresh GUID in "N" form (32 hex digits, no hyphens) becomes the execution
                    // id. The definition below points to it through PrimaryExecutionId and also
                    // holds the result itself. Without a failure element, both error fields stay
                    // null.
                    var testCaseResult = new TestRunUnitTestResult
                    {
                        ExecutionId = Guid.NewGuid().ToString("N"),
                        Outcome = GetOutcome(testCase.Result),
                        ErrorMessage = testCase.Failure?.Message,
                        ErrorStackTrace = testCase.Failure?.StackTrace,
                        StdOut = testCase.Output,
                        Duration = GetDuration(testCase.Duration),
                        StartTime = GetTime(testCase.StartTime),
                        EndTime = GetTime(testCase.EndTime),
                        ComputerName = suiteEnvironment?.MachineName,
                        Name = testCase.Name
                    };

                    // Description is taken from the first property named exactly "Description";
                    // without one it stays null.
                    var testDefinition = new TestRunUnitTestDefinition
                    {
                        AdapterTypeName = AdapterTypeName,
                        PrimaryExecutionId = testCaseResult.ExecutionId,
                        Name = testCase.Name,
                        ClassName = testCase.ClassName,
                        MethodName = testCase.MethodName,
                        Description = testCase.Properties?.FirstOrDefault(p => p.Name == "Description")?.Value
                    };
                    testDefinition.Results.Add(testCaseResult);

                    result.TestDefinitions.Add(testDefinition);
                }
            }
        }

        /// <summary>
        /// The duration is given in seconds as text, so "1.5" gives 1.5 seconds. Empty or
        /// unparseable text gives null instead of an error.
        /// </summary>
        private TimeSpan? GetDuration(string duration)
        {
            if (string.IsNullOrEmpty(duration))
                return null;
            // Parses with the invariant culture, so a decimal point is expected whatever the machine
            // settings.
            if (!double.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                return null;
            return TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// Three values are matched case-insensitively up front. Anything else is trimmed and
        /// parsed case-insensitively against the TestOutcome names. For example, " Passed " misses
        /// the switch because of its spaces, then parses as Passed after trimming. A null or
        /// unmatched value is traced as a warning and gives TestOutcome.Unknown.
        /// </summary>
        private TestOutcome GetOutcome(string testCaseResult)
        {
            var result = testCaseResult?.ToLowerInvariant();
            switch (result)
            {
                case "passed":
                    return TestOutcome.Passed;

                case "failed":
                    return TestOutcome.Failed;

                case "inconclusive":
                    return TestOutcome.Inconclusive;
            }

            if (testCaseResult != null && Enum.TryParse<TestOutcome>(testCaseResult.Trim(), true, out TestOutcome outcome))
            {
                return outcome;
            }

            _tracer?.TraceWarning($"Unknown outcome in result file: '{testCaseResult}', will be treated as 'NotExecuted'");
            return TestOutcome.Unknown;
        }

        /// <summary>
        /// Uses DateTime.TryParse with the current culture, so a missing or unreadable timestamp
        /// yields null rather than an exception.
        /// </summary>
        private DateTime? GetTime(string timestamp)
        {
            if (string.IsNullOrEmpty(timestamp))
                return null;
            if (!DateTime.TryParse(timestamp, out DateTime time))
                return null;

            return time;
        }

        /// <summary>
        /// Any exception from building the serializer or reading the XML is wrapped. The original
        /// is kept as the inner exception, and its message is included in the text.
        /// </summary>
        private NUnitTestRun Deserialize(string xmlContent)
        {
            try
            {
                var xsMemberInfo = new XmlSerializer(typeof(NUnitTestRun));
                var stringReader = new StringReader(xmlContent);

                return (NUnitTestRun) xsMemberInfo.Deserialize(stringReader);
            }
            catch (Exception e)
            {
                throw new BelroDorException("Unable to parse test result file: " + e.Message, e);
            }
        }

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

        [XmlType("test-suite")]
        public class NUnitTestSuite
        {
            [XmlElement("environment")]
            public NUnitEnvironment Environment { get; set; }

            /// <summary>
            /// These lists start initialised, so a missing child element leaves an empty list. That
            /// lets the loops in LoadTestSuites run without null checks.
            /// </summary>
            [XmlElement("test-suite")]
            public List<NUnitTestSuite> TestSuites { get; set; } = new List<NUnitTestSuite>();

            [XmlElement("test-case")]
            public List<NUnitTestCase> TestCases { get; set; } = new List<NUnitTestCase>();
        }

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

            /// <summary>
            /// Times and duration stay strings here. GetTime and GetDuration turn bad values into
            /// null, so one bad value cannot fail the whole file.
            /// </summary>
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
            /// Properties are read from a wrapping properties element; the loader uses only the
            /// Description entry.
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

        /// <summary>
        /// Only the machine-name attribute is read. It fills ComputerName for every case in the
        /// suite and in nested suites that have no environment of their own.
        /// </summary>
        public class NUnitEnvironment
        {
            [XmlAttribute("machine-name")]
            public string MachineName { get; set; }
        }
    }
}

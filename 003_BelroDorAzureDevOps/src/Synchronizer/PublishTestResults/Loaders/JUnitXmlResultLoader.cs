/*
 * Reads a JUnit-style XML report into a LocalTestRun and serves as the base for variants that
 * override the adapter name, display name and outcome rule. LoadTestResult reads the whole file,
 * Deserialize brings both root forms into one suites object through XmlSerializer, and each test
 * case becomes a test definition holding one result. The run name and start time come from the
 * root or from the first suites that supply them. Per-case fields come from the case's attributes
 * and from its error or failure element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using System.Xml;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Loaders
{
    public class JUnitXmlResultLoader : ITestResultLoader
    {
        private readonly BelroDorTracer _tracer;

        /// <summary>
        /// Written into every test definition; derived loaders override it to name their own
        /// executor.
        /// </summary>
        protected virtual string AdapterTypeName => "executor://junit/";

        public virtual string Name => "JUnit XML result";

        public JUnitXmlResultLoader(BelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public LocalTestRun LoadTestResult(string resultFilePath)
        {
            var xmlContent = File.ReadAllText(resultFilePath);
            var testRun = Deserialize(xmlContent);

            // The name on the testsuites root wins; when it is absent the loop takes the first
            // suite name that is not null.
            var result = new LocalTestRun { Name = testRun.Name };

            foreach (var testSuite in testRun.TestSuites)
            {
                result.Name = result.Name ?? testSuite.Name;
                // Only the first timestamp that parses is kept; later suites never overwrite it.
                result.StartTime = result.StartTime ?? GetStartTime(testSuite.Timestamp);

                foreach (var testCase in testSuite.TestCases)
                {
                    // A new id links this result to its definition as the primary result.
                    var testResultExecutionId = Guid.NewGuid().ToString("N");
                    var testResultOutcome = GetOutcome(testCase.Status, testCase);
                    // Error holds either an error or a failure element: its message attribute
                    // becomes the error message and its inner text the stack trace.
                    var testResultErrorMessage = testCase.Error?.Message;
                    var testResultErrorStackTrace = testCase.Error?.Content;
                    var testResultStdOut = testCase.SystemOut;
                    var testResultDuration = GetDuration(testCase.Time);
                    // Each case takes the host name of the suite that contains it.
                    var testResultComputerName = testSuite.HostName;
                    var testResultName = testCase.Name;
                    var testRunUnitTestResult = new TestRunUnitTestResult
                    {
                        ExecutionId = testResultExecutionId,
                        Outcome = testResultOutcome,
                        ErrorMessage = testResultErrorMessage,
                        ErrorStackTrace = testResultErrorStackTrace,
                        StdOut = testResultStdOut,
                        Duration = testResultDuration,
                        ComputerName = testResultComputerName,
                        Name = testResultName
                    };

                    var testDefinitionAdapterTypeName = AdapterTypeName;
                    var testDefinitionPrimaryExecutionId = testResultExecutionId;
                    var testDefinitionClassName = testCase.ClassName;
                    var testDefinitionName = testCase.Name;
                    var testRunUnitTestDefinition = new TestRunUnitTestDefinition
                    {
                        AdapterTypeName = testDefinitionAdapterTypeName,
                        PrimaryExecutionId = testDefinitionPrimaryExecutionId,
                        ClassName = testDefinitionClassName,
                        Name = testDefinitionName
                    };
                    testRunUnitTestDefinition.Results.Add(testRunUnitTestResult);

                    result.TestDefinitions.Add(testRunUnitTestDefinition);
                }
            }

            return result;
        }

        /// <summary>
        /// Stops at the first element node, skipping the declaration, comments and whitespace, and
        /// returns its name; text with no element gives null.
        /// </summary>
        private string GetRootElementName(string xmlContent)
        {
            using (var xmlReader = XmlReader.Create(new StringReader(xmlContent)))
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                        return xmlReader.Name;
                }
            }

            return null;
        }
        /// <summary>
        /// Both root forms are accepted: a single &lt;testsuite&gt; is wrapped in a suites object
        /// with one entry, so later code only deals with one shape. Any parse error is rethrown as
        /// a BelroDorException.
        /// </summary>
        private JUnitTestSuites Deserialize(string xmlContent)
        {
            try
            {
                var rootElementName = GetRootElementName(xmlContent);
                // The comparison is exact and case-sensitive; any other root, a null name
                // included, takes the single-suite path, whose serializer fails on input that is
                // not a testsuite and so ends in the BelroDorException.
                if ("testsuites".Equals(rootElementName, StringComparison.InvariantCulture))
                    return DeserializeFromTestSuites(xmlContent);
                else
                    return DeserializeFromTestSuite(xmlContent);
            }
            catch (Exception exception)
            {
                throw new BelroDorException("Unable to parse test result file: " + exception.Message, exception);
            }
        }

        private JUnitTestSuites DeserializeFromTestSuites(string xmlContent)
        {
            var xmlSerializer = new XmlSerializer(typeof(JUnitTestSuites));
            var reader = new StringReader(xmlContent);
            var testRun = (JUnitTestSuites)xmlSerializer.Deserialize(reader);
            return testRun;
        }

        private JUnitTestSuites DeserializeFromTestSuite(string xmlContent)
        {
            var xmlSerializer = new XmlSerializer(typeof(JUnitTestSuite));
            var reader = new StringReader(xmlContent);
            var testSuite = (JUnitTestSuite)xmlSerializer.Deserialize(reader);
            // The wrapper has no name, so the run name falls back to this suite's name.
            return new JUnitTestSuites { TestSuites = new List<JUnitTestSuite> { testSuite } };
        }

        /// <summary>
        /// Parsing uses the current culture; a missing or unparsable timestamp gives null.
        /// </summary>
        private DateTime? GetStartTime(string timestamp)
        {
            DateTime startTime;
            if (string.IsNullOrEmpty(timestamp) || !DateTime.TryParse(timestamp, out startTime))
                return null;
            return startTime;
        }

        /// <summary>
        /// The time attribute is in seconds and is parsed with the invariant culture, so '1.5'
        /// gives 1.5 seconds while '1,5' is rejected; missing or unparsable values give null.
        /// </summary>
        private TimeSpan? GetDuration(string testCaseTime)
        {
            double durationInSec;
            if (string.IsNullOrEmpty(testCaseTime) || !double.TryParse(testCaseTime, NumberStyles.Float, CultureInfo.InvariantCulture, out durationInSec))
                return null;
            return TimeSpan.FromSeconds(durationInSec);
        }

        /// <summary>
        /// Virtual so derived loaders can score a missing status differently; here matching ignores
        /// case, and null or any unknown value is traced and gives Unknown.
        /// </summary>
        protected virtual TestOutcome GetOutcome(string testCaseStatus, JUnitTestCase testCase)
        {
            switch (testCaseStatus?.ToLowerInvariant())
            {
                case "passed":
                    return TestOutcome.Passed;
                case "failed":
                    return TestOutcome.Failed;
                default:
                    _tracer?.TraceWarning($"Unknown outcome in result file: '{testCaseStatus}', will be treated as 'NotExecuted'");
                    return TestOutcome.Unknown;
            }
        }

        /// <summary>
        /// With no XmlRoot attribute, the XmlType name is the element the serializer expects at the
        /// root.
        /// </summary>
        [XmlType("testsuites")]
        public class JUnitTestSuites
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlElement("testsuite")]
            public List<JUnitTestSuite> TestSuites { get; set; } = new List<JUnitTestSuite>();
        }

        [XmlType("testsuite")]
        public class JUnitTestSuite
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("hostname")]
            public string HostName { get; set; }

            [XmlAttribute("timestamp")]
            public string Timestamp { get; set; }

            [XmlElement("testcase")]
            public List<JUnitTestCase> TestCases { get; set; } = new List<JUnitTestCase>();
        }

        public class JUnitTestCase
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("classname")]
            public string ClassName { get; set; }

            [XmlAttribute("status")]
            public string Status { get; set; }

            [XmlAttribute("time")]
            public string Time { get; set; }

            [XmlElement("error")]
            public JUnitError Error { get; set; }

            /// <summary>
            /// Aliases Error, so a failure element fills the same property as an error element, and
            /// a case with both keeps only one of them.
            /// </summary>
            [XmlElement("failure")]
            public JUnitError Failure { get => Error; set => Error = value; }

            [XmlElement("system-out")]
            public string SystemOut { get; set; }
        }

        public class JUnitError
        {
            [XmlAttribute("message")]
            public string Message { get; set; }

            [XmlAttribute("type")]
            public string Type { get; set; }

            /// <summary>
            /// Inner text of the element, used as the stack trace.
            /// </summary>
            [XmlText]
            public string Content { get; set; }
        }
    }
}

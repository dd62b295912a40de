/*
 * Turns a JUnit-style XML result file into a LocalTestRun, in which each testcase element becomes
 * one LocalTestResult. LoadTestResult reads and trims the file, and Deserialize looks at the root
 * element to choose a serializer. A single testsuite root is wrapped so that both shapes give a
 * JUnitTestSuites. ProcessTestSuite then fills run-level fields and hands each test case to
 * CreateLocalTestResult, which asks the overridable Get* hooks for outcome, messages, output and
 * duration. Subclasses supply the framework identifier and CanProcess, and may replace any of
 * these hooks to change the mapping.
 */
using BelroDor.Plugins;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.PublishTestResults.Loaders
{
    public abstract class JUnitXmlResultLoaderBase : ITestResultLoader
    {
        /// <summary>
        /// Serialization model for a testsuites root; the suites are stored as repeated testsuite
        /// child elements directly under it, with no wrapper element.
        /// </summary>
        [XmlType("testsuites")]
        public class JUnitTestSuites
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlElement("testsuite")]
            public List<JUnitTestSuite> TestSuites { get; set; } = new List<JUnitTestSuite>();
        }

        [XmlType("property")]
        public class JUnitProperty
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("value")]
            public string Value { get; set; }
        }

        /// <summary>
        /// One testsuite element; the count attributes are ints, so a non-numeric value makes
        /// deserialization throw, and Deserialize wraps that error.
        /// </summary>
        [XmlType("testsuite")]
        public class JUnitTestSuite
        {
            [XmlAttribute("package")]
            public string Package { get; set; }

            [XmlAttribute("id")]
            public string Id { get; set; }

            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("timestamp")]
            public string Timestamp { get; set; }

            [XmlAttribute("hostname")]
            public string HostName { get; set; }

            [XmlAttribute("tests")]
            public int Tests { get; set; }

            [XmlAttribute("failures")]
            public int Failures { get; set; }

            [XmlAttribute("errors")]
            public int Errors { get; set; }

            [XmlAttribute("skipped")]
            public int Skipped { get; set; }

            /// <summary>
            /// Kept as a string and parsed later by GetDuration, so an empty or odd value gives a
            /// null duration instead of a parse error.
            /// </summary>
            [XmlAttribute("time")]
            public string Time { get; set; }

            [XmlElement("system-out")]
            public string SystemOut { get; set; }

            [XmlElement("system-err")]
            public string SystemErr { get; set; }

            [XmlArray("properties")]
            public List<JUnitProperty> Properties { get; set; } = new List<JUnitProperty>();

            [XmlElement("testcase")]
            public List<JUnitTestCase> TestCases { get; set; } = new List<JUnitTestCase>();
        }


        /// <summary>
        /// Has no XmlType, but is only reached through the testcase element of JUnitTestSuite.
        /// </summary>
        public class JUnitTestCase
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("classname")]
            public string ClassName { get; set; }

            [XmlAttribute("time")]
            public string Time { get; set; }

            [XmlAttribute("status")]
            public string Status { get; set; }

            /// <summary>
            /// Skipped, error and failure share the JUnitError shape; GetOutcome reads whether each
            /// one is present when the status attribute is missing.
            /// </summary>
            [XmlElement("skipped")]
            public JUnitError Skipped { get; set; }

            [XmlElement("error")]
            public JUnitError Error { get; set; }

            [XmlElement("failure")]
            public JUnitError Failure { get; set; }

            [XmlElement("system-out")]
            public string SystemOut { get; set; }

            [XmlArray("properties")]
            public List<JUnitProperty> Properties { get; set; } = new List<JUnitProperty>();
        }

        /// <summary>
        /// Message and type come from attributes, and Content is the element's inner text, which is
        /// read as the stack trace.
        /// </summary>
        public class JUnitError
        {
            [XmlAttribute("message")]
            public string Message { get; set; }

            [XmlAttribute("type")]
            public string Type { get; set; }

            [XmlText]
            public string Content { get; set; }
        }

        protected abstract string TestFrameworkIdentifier { get; }

        public abstract string ServiceDescription { get; }

        public abstract bool CanProcess(TestResultLoaderProviderArgs args);

        public virtual LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
        {
            // The variable holds the file's text, not a path; trimming removes leading whitespace,
            // because an XML declaration is only accepted at the very start of the document.
            var testResultFilePath = args.CommandContext.FileSystem.File.ReadAllText(args.TestResultFilePath).Trim();
            var testResult = Deserialize(testResultFilePath);
            // The run name starts from the testsuites name attribute; when that is null,
            // ProcessTestSuite fills it from the first suite.
            var localTestRun = new LocalTestRun()
            {
                Name = testResult.Name,
                TestFrameworkIdentifier = TestFrameworkIdentifier
            };
            foreach (var testSuite in testResult.TestSuites)
            {
                ProcessTestSuite(testSuite, localTestRun, args);
            }

            return localTestRun;
        }

        protected virtual void ProcessTestSuite(JUnitTestSuite testSuite, LocalTestRun localTestRun, TestResultLoaderProviderArgs args)
        {
            // With ??= the first value that is not null wins. A run name from the root is kept,
            // and StartTime is retried on later suites while earlier timestamps are missing or
            // fail to parse.
            localTestRun.Name ??= testSuite.Name;
            localTestRun.StartTime ??= GetStartTime(testSuite.Timestamp);

            foreach (var testCase in testSuite.TestCases)
            {
                var testRunResult = CreateLocalTestResult(testCase, testSuite, args);
                localTestRun.TestResults.Add(testRunResult);
            }
        }

        protected virtual LocalTestResult CreateLocalTestResult(JUnitTestCase testCase, JUnitTestSuite testSuite, TestResultLoaderProviderArgs args)
        {
            // Each field comes from an overridable hook. ComputerName comes from the suite's
            // hostname, so every case in a suite shares it.
            var localTestResult = new LocalTestResult()
            {
                Outcome = GetOutcomeWithWarningOnUnknown(testCase.Status, testCase, args.Tracer),
                ErrorMessage = GetErrorMessage(testCase),
                ErrorStackTrace = GetErrorStackTrace(testCase),
                StdOut = GetTestCaseSystemOut(testCase),
                StdErr = GetTestCaseSystemErr(testCase),
                Duration = GetDuration(testCase.Time),
                ComputerName = testSuite.HostName,
                Name = testCase.Name,
                ClassName = testCase.ClassName
            };
            // Suite properties are added before the case's own properties, in that order, to the
            // same result.
            LoadProperties(testSuite.Properties, localTestResult);
            LoadProperties(testCase.Properties, localTestResult);

            // A null from GetStepResults, which is the base behaviour, leaves the result's
            // existing StepResults unchanged.
            localTestResult.StepResults = GetStepResults(testCase, testSuite, localTestResult, args) ?? localTestResult.StepResults;

            return localTestResult;
        }

        protected virtual void LoadProperties(List<JUnitProperty> properties, LocalTestResult testResult)
        {

            // A null list is skipped.
            if (properties == null)
            {
                return;
            }
            
            // Properties whose name is null, empty or whitespace are dropped. Their value is never
            // checked, so a null value is passed through.
            var validProperties = properties.Where(p => !string.IsNullOrWhiteSpace(p.Name));

            foreach (var property in validProperties)
            {
                testResult.AddProperty(property.Name, property.Value);
            }
        }

        /// <summary>
        /// Hook for subclasses that build step results; null means no steps.
        /// </summary>
        protected virtual List<TestRunTestStepResult> GetStepResults(JUnitTestCase testCase, JUnitTestSuite testSuite, LocalTestResult testResult, TestResultLoaderProviderArgs args)
        {
            return null;
        }

        /// <summary>
        /// The test case model has no system-err field, so the base returns null.
        /// </summary>
        protected virtual string GetTestCaseSystemErr(JUnitTestCase testCase)
        {
            return null;
        }

        protected virtual string GetTestCaseSystemOut(JUnitTestCase testCase)
        {
            return testCase.SystemOut;
        }

        protected virtual string GetErrorStackTrace(JUnitTestCase testCase)
        {
            // Checks error, then failure, then skipped, and returns the first Content that is not
            // null. For example, a case with only a failure element whose text is "at X" gives "at
            // X".
            return testCase.Error?.Content ?? testCase.Failure?.Content ?? testCase.Skipped?.Content;
        }

        protected virtual string GetErrorMessage(JUnitTestCase testCase)
        {
            // Uses the same error, failure, skipped order as the stack trace, but with the message
            // attribute. A failure with message="boom" and no error gives "boom".
            return testCase.Error?.Message ?? testCase.Failure?.Message ?? testCase.Skipped?.Message;
        }

        /// <summary>
        /// Reads forward to the first element node and returns its name, prefix included if it has
        /// one; returns null when the text has no element at all.
        /// </summary>
        protected string GetRootElementName(string xmlContent)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(xmlContent)))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        return reader.Name;
                    }
                }
            }

            return null;
        }

        protected virtual JUnitTestSuites Deserialize(string xmlContent)
        {
            try
            {
                string rootElementName = GetRootElementName(xmlContent);
                // The comparison is case-sensitive. Any root other than exactly "testsuites" is
                // treated as a single testsuite document.
                if ("testsuites".Equals(rootElementName, StringComparison.InvariantCulture))
                {
                    return DeserializeFromTestSuites(xmlContent);
                }

                return DeserializeFromTestSuite(xmlContent);
            }
            catch (Exception ex)
            {
                // Every failure, whether from root detection or from the serializer, comes back as
                // a BelroDorException with the parse error code and the inner exception attached.
                throw new BelroDorException(ErrorCode.JUnitXmlResultLoaderUnableToParseResultFile, $"Unable to parse test result file: {ex.Message}", ex);
            }
        }

        protected virtual JUnitTestSuites DeserializeFromTestSuites(string xmlContent)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(JUnitTestSuites));
            StringReader reader = new StringReader(xmlContent);
            // DTDs are skipped instead of processed, and with no resolver external references are
            // not fetched.
            var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            return (JUnitTestSuites)serializer.Deserialize(xmlReader);
        }

        protected virtual JUnitTestSuites DeserializeFromTestSuite(string xmlContent)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(JUnitTestSuite));
            StringReader reader = new StringReader(xmlContent);
            var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            var testSuite = (JUnitTestSuite)serializer.Deserialize(xmlReader);
            // A lone suite is wrapped in a container with no name, so the run name then comes from
            // that suite in ProcessTestSuite.
            return new JUnitTestSuites()
            {
                TestSuites = new List<JUnitTestSuite>() {testSuite}
            };
        }

        private DateTimeOffset? GetStartTime(string timestamp)
        {
            // An empty string or one that cannot be parsed gives null. TryParse without a culture
            // argument uses the current culture.
            if (string.IsNullOrEmpty(timestamp) || !DateTimeOffset.TryParse(timestamp, out var startTime))
            {
                return null;
            }

            return startTime;
        }

        protected TimeSpan? GetDuration(string testCaseTime)
        {
            // Parsing uses the invariant culture and allows thousands separators and exponents, so
            // "1,234.5" gives 1234.5 seconds and "0.25" gives 250 ms. An empty or unparseable
            // value gives null.
            if (string.IsNullOrEmpty(testCaseTime) || !double.TryParse(testCaseTime, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var testDurationInSeconds))
            {
                return null;
            }

            return TimeSpan.FromSeconds(testDurationInSeconds);
        }

        protected virtual TestOutcome GetOutcomeWithWarningOnUnknown(string testCaseStatus, JUnitTestCase testCase, IBelroDorTracer tracer)
        {
            var outcome = GetOutcome(testCaseStatus, testCase, tracer);
            if (outcome == TestOutcome.Unknown)
            {
                // A warning is traced, but the Unknown outcome is still returned unchanged.
                tracer.TraceWarning(WarningCode.LoaderUnknownJUnitXmlOutcome, $"Unknown outcome in result file: '{testCaseStatus}', will be treated as 'NotExecuted'");
            }
            return outcome;
        }

        protected virtual TestOutcome GetOutcome(string testCaseStatus, JUnitTestCase testCase, IBelroDorTracer tracer)
        {
            // With no status attribute, the outcome comes from the child elements in priority
            // order. Error wins over failure, failure over skipped, and a case with none of them
            // counts as Passed.
            if (string.IsNullOrEmpty(testCaseStatus))
            {
                if (testCase.Error != null)
                {
                    return GetOutcomeForError();
                }

                if (testCase.Failure != null)
                {
                    return TestOutcome.Failed;
                }

                if (testCase.Skipped != null)
                {
                    return TestOutcome.NotExecuted;
                }

                return TestOutcome.Passed;
            }

            // The status is matched case-insensitively, so "FAILED" gives Failed. Any other text,
            // for example "error", gives Unknown.
            switch (testCaseStatus.ToLowerInvariant())
            {
                case "passed":
                    return TestOutcome.Passed;
                case "failed":
                    return TestOutcome.Failed;
                case "skipped":
                    return TestOutcome.NotExecuted;
                default:
                    return TestOutcome.Unknown;
            }
        }

        /// <summary>
        /// Hook that lets subclasses map an error element to a different outcome than a failure.
        /// </summary>
        protected virtual TestOutcome GetOutcomeForError()
        {
            return TestOutcome.Failed;
        }
    }
}

/*
 * Reads a JUnit-style XML result file into a LocalTestRun. LoadTestResult reads and trims the
 * file, Deserialize picks the shape by root element name, and each suite's test cases become one
 * test definition holding one result. Outcome, messages, output, duration and step results come
 * from virtual hooks that derived loaders override to change the mapping. The nested classes
 * describe the elements and attributes XmlSerializer binds. Parse failures are rethrown as
 * BelroDorException with the JUnitXmlResultLoaderUnableToParseResultFile code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using BelroDor.Plugins;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.PublishTestResults.Loaders
{
    /// <summary>
    /// Derived loaders supply the framework identifier, the description and the CanProcess test
    /// that decides which files they accept.
    /// </summary>
    public abstract class JUnitXmlResultLoader : ITestResultLoader
    {
        protected abstract string TestFrameworkIdentifier { get; }

        public abstract string ServiceDescription { get; }

        public abstract bool CanProcess(TestResultLoaderProviderArgs args);

        public virtual LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
        {
            // Trimming drops leading whitespace, which would make an XML declaration invalid for
            // the reader. Errors from reading the file occur outside Deserialize's try block, so
            // they are not wrapped.
            var fileContent = File.ReadAllText(args.TestResultFilePath).Trim();
            var testSuites = Deserialize(fileContent);

            // Name comes from the testsuites wrapper attribute; it is null on the single-suite
            // path, where ProcessTestSuite fills it.
            var result = new LocalTestRun
            {
                Name = testSuites.Name,
                TestFrameworkIdentifier = TestFrameworkIdentifier
            };
            foreach(var testSuite in testSuites.TestSuites)
            {
                ProcessTestSuite(testSuite, result, args);
            }
            return result;
        }

        protected virtual void ProcessTestSuite(JUnitTestSuite testSuite, LocalTestRun result, TestResultLoaderProviderArgs args)
        {
            // Only the first suite that supplies a name or a parsable timestamp sets it; later
            // suites never overwrite a value already present.
            result.Name = result.Name ?? testSuite.Name;
            result.StartTime = result.StartTime ?? GetStartTime(testSuite.Timestamp);

            foreach (var testCase in testSuite.TestCases)
            {
                var testDefinition = CreateTestRunTestDefinition(testCase, testSuite, args);
                result.TestDefinitions.Add(testDefinition);
            }
        }

        protected virtual TestRunTestDefinition CreateTestRunTestDefinition(JUnitTestCase testCase, JUnitTestSuite testSuite, TestResultLoaderProviderArgs args)
        {
            // One result per test case; the host name comes from the enclosing suite, since cases
            // carry none.
            var testResult = new TestRunTestResult
            {
                Outcome = GetOutcomeWithWarningOnUnknown(testCase.Status, testCase, args.Tracer),
                ErrorMessage = GetErrorMessage(testCase),
                ErrorStackTrace = GetErrorStackTrace(testCase),
                StdOut = GetTestCaseSystemOut(testCase),
                StdErr = GetTestCaseSystemErr(testCase),
                Duration = GetDuration(testCase.Time),
                ComputerName = testSuite.HostName,
                Name = testCase.Name
            };

            // Suite properties are added before the case's own, so every case result carries its
            // suite's properties too.
            LoadProperties(testSuite.Properties, testResult);
            LoadProperties(testCase.Properties, testResult);

            // The base hook returns null, so the coalesce keeps whatever StepResults the result
            // already had.
            testResult.StepResults = GetStepResults(testCase, testSuite, testResult, args) ?? testResult.StepResults;

            var testDefinition = new TestRunTestDefinition
            {
                ClassName = testCase.ClassName,
                Name = testCase.Name
            };
            testDefinition.Results.Add(testResult);

            return testDefinition;
        }

        protected virtual void LoadProperties(List<JUnitProperty> properties, TestRunTestResult testResult)
        {
            // A null list adds nothing rather than throwing.
            if (properties == null)
                return;

            foreach (var property in properties)
            {
                testResult.AddProperty(property.Name, property.Value);
            }
        }

        protected virtual List<TestRunTestStepResult> GetStepResults(JUnitTestCase testCase, JUnitTestSuite testSuite, TestRunTestResult testResult, TestResultLoaderProviderArgs args)
        {
            return null;
        }

        protected virtual string GetTestCaseSystemErr(JUnitTestCase testCase)
        {
            // Base JUnit cases carry no system-err mapping, so stderr stays null unless a derived
            // loader overrides this.
            return null;
        }

        protected virtual string GetTestCaseSystemOut(JUnitTestCase testCase)
        {
            return testCase.SystemOut;
        }

        protected virtual string GetErrorStackTrace(JUnitTestCase testCase)
        {
            // Error takes precedence over failure, then skipped: a case with both error and
            // failure reports the error's text.
            return testCase.Error?.Content ?? testCase.Failure?.Content ?? testCase.Skipped?.Content;
        }

        protected virtual string GetErrorMessage(JUnitTestCase testCase)
        {
            return testCase.Error?.Message ?? testCase.Failure?.Message ?? testCase.Skipped?.Message;
        }

        /// <summary>
        /// Skips the declaration, comments and whitespace and returns the first element's name as
        /// written, prefix included; null if there is no element.
        /// </summary>
        protected string GetRootElementName(string xmlContent)
        {
            using (var reader = XmlReader.Create(new StringReader(xmlContent)))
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
                var rootName = GetRootElementName(xmlContent);
                // Exact, case-sensitive match; any other root, including null or "TestSuites",
                // takes the single-suite path.
                if ("testsuites".Equals(rootName, StringComparison.InvariantCulture))
                    return DeserializeFromTestSuites(xmlContent);
                else
                    return DeserializeFromTestSuite(xmlContent);
            }
            catch (Exception e)
            {
                // Wraps serializer and reader errors alike, keeping the inner exception and its
                // message.
                throw new BelroDorException(ErrorCode.JUnitXmlResultLoaderUnableToParseResultFile, $"Unable to parse test result file: {e.Message}", e);
            }
        }

        protected virtual JUnitTestSuites DeserializeFromTestSuites(string xmlContent)
        {
            var serializer = new XmlSerializer(typeof(JUnitTestSuites));
            var reader = new StringReader(xmlContent);
            return (JUnitTestSuites)serializer.Deserialize(reader);
        }

        protected virtual JUnitTestSuites DeserializeFromTestSuite(string xmlContent)
        {
            var serializer = new XmlSerializer(typeof(JUnitTestSuite));
            var reader = new StringReader(xmlContent);
            var testSuite = (JUnitTestSuite)serializer.Deserialize(reader);
            // A bare testsuite document is wrapped into a one-item list; the wrapper Name stays
            // null.
            return new JUnitTestSuites { TestSuites = new List<JUnitTestSuite> { testSuite } };
        }

        private DateTime? GetStartTime(string timestamp)
        {
            // DateTime.TryParse uses the current culture; a missing or unparsable timestamp gives
            // null rather than failing the load.
            if (string.IsNullOrEmpty(timestamp) || !DateTime.TryParse(timestamp, out DateTime startTime))
                return null;
            return startTime;
        }

        protected TimeSpan? GetDuration(string testCaseTime)
        {
            // Invariant culture with thousands separators allowed: "0.25" gives 250 ms and
            // "1,234.5" gives 1234.5 s; anything unparsable gives null.
            if (string.IsNullOrEmpty(testCaseTime) || !double.TryParse(testCaseTime, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double duration))
                return null;
            return TimeSpan.FromSeconds(duration);
        }

        protected virtual TestOutcome GetOutcomeWithWarningOnUnknown(string testCaseStatus, JUnitTestCase testCase, IBelroDorTracer tracer)
        {
            TestOutcome outcome = GetOutcome(testCaseStatus, testCase, tracer);
            // Only logs, and only when a tracer is given; the Unknown value itself is returned
            // unchanged.
            if (outcome == TestOutcome.Unknown)
            {
                tracer?.TraceWarning(WarningCode.LoaderUnknownJUnitXmlOutcome, $"Unknown outcome in result file: '{testCaseStatus}', will be treated as 'NotExecuted'");
            }
            return outcome;
        }

        protected virtual TestOutcome GetOutcome(string testCaseStatus, JUnitTestCase testCase, IBelroDorTracer tracer)
        {
            // Without a status attribute the outcome is inferred from child elements in the order
            // error, failure, skipped; a case with none of them passed.
            if (string.IsNullOrEmpty(testCaseStatus))
            {
                if (testCase.Error != null)
                    return GetOutcomeForError();
                if (testCase.Failure != null)
                    return TestOutcome.Failed;
                if (testCase.Skipped != null)
                    return TestOutcome.NotExecuted;
                return TestOutcome.Passed;
            }

            // Compared case-insensitively, so "PASSED" maps to Passed, while values such as
            // "error" fall through to Unknown.
            switch (testCaseStatus.ToLowerInvariant())
            {
                case "passed": return TestOutcome.Passed;
                case "failed": return TestOutcome.Failed;
                case "skipped": return TestOutcome.NotExecuted;
            }
            return TestOutcome.Unknown;
        }

        /// <summary>
        /// Separate hook so a derived loader can map an error element to something other than
        /// Failed.
        /// </summary>
        protected virtual TestOutcome GetOutcomeForError()
        {
            return TestOutcome.Failed;
        }

        [XmlType("testsuites")]
        public class JUnitTestSuites
        {
            [XmlElement("testsuite")]
            public List<JUnitTestSuite> TestSuites { get; set; } = new List<JUnitTestSuite>();
            
            [XmlAttribute("name")]
            public string Name { get; set; }
        }
        
        [XmlType("property")]
        public class JUnitProperty
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("value")]
            public string Value { get; set; }
        }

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

            /// <summary>
            /// Integer attributes: a non-numeric value makes deserialization throw, which
            /// Deserialize wraps.
            /// </summary>
            [XmlAttribute("tests")]
            public int Tests { get; set; }

            [XmlAttribute("failures")]
            public int Failures { get; set; }

            [XmlAttribute("skipped")]
            public int Skipped { get; set; }

            [XmlAttribute("time")]
            public string Time { get; set; }

            [XmlElement("system-out")]
            public string SystemOut { get; set; }

            
            /// <summary>
            /// Bound as a wrapper element holding property children, unlike the test cases, which
            /// repeat directly under the suite.
            /// </summary>
            [XmlArray("properties")]
            public List<JUnitProperty> Properties { get; set; } = new List<JUnitProperty>();

            [XmlElement("testcase")]
            public List<JUnitTestCase> TestCases { get; set; } = new List<JUnitTestCase>();
        }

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
            /// Skipped, error and failure share one shape; Content is the element's inner text,
            /// used as the stack trace.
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

        public class JUnitError
        {
            [XmlAttribute("message")]
            public string Message { get; set; }
            
            [XmlAttribute("type")]
            public string Type { get; set; }
            
            [XmlText]
            public string Content { get; set; }
        }
    }
}

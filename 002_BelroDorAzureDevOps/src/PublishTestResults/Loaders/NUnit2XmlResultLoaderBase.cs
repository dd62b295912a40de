/*
 * Turns an NUnit 2 style XML result file into a LocalTestRun. The file text is deserialized
 * through the nested XML classes, and the run-level name, start time and framework identifier are
 * copied. The suite tree is then walked recursively, so each test case becomes one test definition
 * holding a single result. Test names are split into class, method and argument parts, and result
 * strings are mapped to TestOutcome values. Subclasses supply the framework identifier and
 * description, and may override loading, suite traversal, case conversion and outcome mapping.
 */
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.SpecFlow;
using BelroDor.AzureDevOps.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
	public abstract class NUnit2XmlResultLoaderBase : ITestResultLoader
    {
        public const string ArgumentsPropertyName = "arguments";

        private readonly IStdOutStepResultParser _specFlowStepResultParser;

        /// <summary>
        /// Format name this loader answers to; CanProcess compares it with the configured file
        /// format.
        /// </summary>
        private readonly string _formatSpecifier;

        protected abstract string TestFrameworkIdentifier { get; }

        public abstract string ServiceDescription { get; }

        protected NUnit2XmlResultLoaderBase(IStdOutStepResultParser specFlowStepResultParser, string formatSpecifier)
        {
            _specFlowStepResultParser = specFlowStepResultParser;
            _formatSpecifier = formatSpecifier;
        }

        public virtual bool CanProcess(TestResultLoaderProviderArgs args)
        {
            // Both the configured format and an .xml extension are required; the extension check
            // ignores case, so report.XML also matches.
            return args.TestResultConfiguration.IsFileFormat(_formatSpecifier) &&
                   ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        public virtual LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
        {
            // The whole file is read into memory and handed to the string overload, which callers
            // can also use directly with XML already in hand.
            string xmlContent = File.ReadAllText(args.TestResultFilePath);
            return LoadTestResult(xmlContent, args);
        }

        public LocalTestRun LoadTestResult(string xmlContent, TestResultLoaderProviderArgs args)
        {
            var nunitTestResults = Deserialize(xmlContent);

            // StartTime is null when the date attribute is missing or unparsable.
            var result = new LocalTestRun
            {
                Name = nunitTestResults.Name,
                StartTime = GetTime(nunitTestResults.Date, nunitTestResults.Time),
                TestFrameworkIdentifier = TestFrameworkIdentifier
            };
            LoadTestSuites(nunitTestResults.TestSuites, result, nunitTestResults.Environment, args.Tracer);
            return result;
        }

        protected virtual void LoadTestSuites(List<NUnitTestSuite> testSuites, LocalTestRun result, NUnitEnvironment environment, IBelroDorTracer tracer)
        {
            // Suites without a results element are skipped along with anything nested in them.
            // Nested suites are loaded before the suite's own test cases, so deeper test
            // definitions come first in the run's list.
            foreach (var testSuite in testSuites.Where(ts => ts.Results != null))
            {
                LoadTestSuites(testSuite.Results.TestSuites, result, environment, tracer);
                foreach (var testCase in testSuite.Results.TestCases)
                {
                    // The same root environment is passed down, so every result gets the root's
                    // machine name, or null when there is no environment element.
                    var testDefinition = LoadTestCaseResult(testCase, environment, tracer);
                    result.TestDefinitions.Add(testDefinition);
                }
            }
        }

        protected virtual TestRunTestDefinition LoadTestCaseResult(NUnitTestCase testCase, NUnitEnvironment environment, IBelroDorTracer tracer)
        {
            var testResult = new TestRunTestResult
            {
                Outcome = GetOutcome(testCase.Result, tracer),
                ErrorMessage = testCase.Failure?.Message,
                ErrorStackTrace = testCase.Failure?.StackTrace,
                StdOut = testCase.Reason?.Message,
                Duration = GetDuration(testCase.Duration),
                ComputerName = environment?.MachineName,
                Name = testCase.Name
            };
            // Step results are parsed from the reason message stored as StdOut; with no parser
            // they stay null.
            testResult.StepResults = _specFlowStepResultParser?.GetStepResults(testResult.StdOut);

            string className, methodName;
            string[] arguments;
            SplitNUnitTestName(testCase.Name, out className, out methodName, out arguments);
            // The arguments property is added only when the name has a parenthesised part.
            if (arguments != null) testResult.AddProperty(ArgumentsPropertyName, arguments);

            return new TestRunTestDefinition
            {
                Name = testCase.Name,
                ClassName = className,
                MethodName = methodName,
                Description = testCase.Description,
                Results = {testResult}
            };
        }

        //https://github.com/nunit/docs/wiki/Test-Names
        public static void SplitNUnitTestName(string testCaseName, out string className, out string methodName, out string[] arguments)
        {
            // For Ns.Cls.Method(1,"a") the argument text is 1,"a", which splits into 1 and a; the
            // remaining Ns.Cls.Method gives class Ns.Cls and method Method.
            arguments = null;
            int argsIndex = testCaseName.IndexOf('(');
            if (argsIndex >= 0)
            {
                // Everything after the first '(' is taken as argument text, with trailing ')'
                // characters removed.
                string args = testCaseName.Substring(argsIndex + 1).TrimEnd(')');
                testCaseName = testCaseName.Substring(0, argsIndex);
                // Arguments are split on every comma, and surrounding double quotes are stripped
                // from each.
                arguments = args.Split(',').Select(p => p.Trim('"')).ToArray();
            }

            // The dot is searched only after the arguments are cut off, so dots inside arguments
            // such as 1.5 cannot move the class/method boundary.
            int lastDotIndex = testCaseName.LastIndexOf('.');
            // A name without a dot yields a null class name and the whole name as the method.
            if (lastDotIndex < 0)
            {
                className = null;
                methodName = testCaseName;
                return;
            }

            className = testCaseName.Substring(0, lastDotIndex);
            methodName = testCaseName.Substring(lastDotIndex + 1);
        }

        private TimeSpan? GetDuration(string duration)
        {
            // Seconds, parsed with the invariant culture, as in the JUnit loader.
            if (string.IsNullOrEmpty(duration) || !double.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out var secondsDuration)) return null;
            // For example 0.125 becomes 125 milliseconds; empty or unparsable values give a null
            // duration rather than zero.
            return TimeSpan.FromSeconds(secondsDuration);
        }

        protected virtual TestOutcome GetOutcome(string testCaseResult, IBelroDorTracer tracer)
        {
            // Matching ignores case through lowercasing; a null result string falls to the default
            // branch.
            switch (testCaseResult?.ToLowerInvariant())
            {
                case "success":
                    return TestOutcome.Passed;
                case "failure":
                // Both NUnit failure and error results count as Failed.
                case "error":
                    return TestOutcome.Failed;
                case "ignored":
                    return TestOutcome.NotExecuted;
                case "inconclusive":
                    return TestOutcome.Inconclusive;
                case "notrunnable":
                    return TestOutcome.NotRunnable;
                default:
                    // Any other value is tried as a TestOutcome name, ignoring case and
                    // surrounding whitespace; Enum.TryParse also accepts numeric strings.
                    if (testCaseResult != null && Enum.TryParse<TestOutcome>(testCaseResult.Trim(), true, out var outcome))
                        return outcome;
                    break;
            }

            tracer?.TraceWarning($"Unknown outcome in result file: '{testCaseResult}', will be treated as 'NotExecuted'", null);
            return TestOutcome.Unknown;
        }

        private DateTime? GetTime(string date, string time)
        {
            // The date is parsed with the current culture's rules. When the time also parses, it
            // is added as an offset; otherwise the date alone is returned.
            if (string.IsNullOrEmpty(date) || !DateTime.TryParse(date, out var runTime)) return null;
            if (!string.IsNullOrEmpty(time) && TimeSpan.TryParse(time, out var timeSpan))
                runTime += timeSpan;
            return runTime;
        }

        private NUnitTestResults Deserialize(string xmlContent)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(NUnitTestResults));
                var xmlReader = new StringReader(xmlContent);
                var result = (NUnitTestResults)serializer.Deserialize(xmlReader);
                return result;
            }
            catch (Exception exc)
            {
                // Any serializer failure, including malformed XML, is rethrown as
                // BelroDorException carrying the original message and inner exception.
                throw new BelroDorException("Unable to parse test result file: " + exc.Message, exc);
            }
        }

        [XmlType("test-results")]
        public class NUnitTestResults
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("date")]
            public string Date { get; set; }

            [XmlAttribute("time")]
            public string Time { get; set; }

            [XmlElement("environment")]
            public NUnitEnvironment Environment { get; set; }

            /// <summary>
            /// XmlElement on a list maps repeated test-suite elements directly under the root, with
            /// no wrapper element.
            /// </summary>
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
            [XmlElement("results")]
            public NUnitTestSuiteResults Results { get; set; }
        }

        public class NUnitTestSuiteResults
        {
            [XmlElement("test-suite")]
            public List<NUnitTestSuite> TestSuites { get; set; } = new List<NUnitTestSuite>();

            /// <summary>
            /// Test-case elements sit directly inside results, and a results element may mix nested
            /// suites and cases.
            /// </summary>
            [XmlElement("test-case")]
            public List<NUnitTestCase> TestCases { get; set; } = new List<NUnitTestCase>();
        }

        public class NUnitTestCase
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("result")]
            public string Result { get; set; }

            [XmlAttribute("time")]
            public string Duration { get; set; }

            [XmlAttribute("description")]
            public string Description { get; set; }

            /// <summary>
            /// Source of ErrorMessage and ErrorStackTrace; when the element is absent, both stay
            /// null.
            /// </summary>
            [XmlElement("failure")]
            public NUnitFailure Failure { get; set; }

            /// <summary>
            /// Its message becomes the result's StdOut and feeds the step parser.
            /// </summary>
            [XmlElement("reason")]
            public NUnitReason Reason { get; set; }

            [XmlArray("properties")]
            public List<NUnitProperty> Properties { get; set; } = new List<NUnitProperty>();
        }

        public class NUnitReason
        {
            [XmlElement("message")]
            public string Message { get; set; }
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

/*
 * Turns an NUnit 2 style XML result file into a LocalTestRun. CanProcess accepts a file only when
 * the configured format equals the specifier the subclass passed in and the path ends in .xml.
 * LoadTestResult then reads the text, deserializes it through the nested XmlSerializer types, and
 * takes the run name and start time from the root. Suites are walked recursively, and each test
 * case becomes a LocalTestResult. Its name is split into class, method and arguments, its result
 * string is mapped to a TestOutcome, and step results are parsed from its reason text. The single
 * machine name on the root environment is shared by every result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using BelroDor.IO;
using BelroDor.SpecFlow;
using BelroDor.Tracing;
using BelroDor.Utils;
using Path = BelroDor.IO.Path;

namespace BelroDor.PublishTestResults.Loaders
{
    public abstract class NUnit2XmlResultLoaderBase : ITestResultLoader
    {
        /// <summary>
        /// Key of the property that carries the argument list split out of a parameterised test
        /// name; only results whose name contains '(' get it.
        /// </summary>
        public const string ArgumentsPropertyName = "arguments";

        /// <summary>
        /// May be null; the null-conditional call that builds step results then leaves an empty
        /// list.
        /// </summary>
        private readonly IStdOutStepResultParser _stdOutStepResultParser;
        private readonly string _formatSpecifier;

        protected abstract string TestFrameworkIdentifier { get; }
        public abstract string ServiceDescription { get; }

        protected NUnit2XmlResultLoaderBase(IStdOutStepResultParser stdOutStepResultParser, string formatSpecifier)
        {
            _stdOutStepResultParser = stdOutStepResultParser;
            _formatSpecifier = formatSpecifier;
        }

        /// <summary>
        /// Both conditions must hold, and the extension test ignores case, so "run.XML" qualifies
        /// while "run.xml.txt" does not.
        /// </summary>
        public virtual bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsResultFormat(_formatSpecifier) && ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        public virtual LocalTestRun? LoadTestResult(TestResultLoaderProviderArgs args)
        {
            string xmlContent = args.CommandContext.FileSystem.File.ReadAllText(args.TestResultFilePath);
            return LoadTestResult(xmlContent, args);
        }

        public virtual LocalTestRun LoadTestResult(string xmlContent, TestResultLoaderProviderArgs args)
        {
            // Malformed XML throws from Deserialize, so no partially filled run is returned.
            var testResult = Deserialize(xmlContent);
            var localTestRun = new LocalTestRun
            {
                Name = testResult.Name,
                StartTime = GetTime(testResult.Date, testResult.Time),
                TestFrameworkIdentifier = TestFrameworkIdentifier
            };

            LoadTestSuites(testResult.TestSuites, localTestRun, testResult.Environment, args.Tracer);

            return localTestRun;
        }

        /// <summary>
        /// Depth first: a suite's nested suites are loaded before its own test cases, so a suite
        /// holding case a1 and a child suite with case b1 yields b1 then a1 in TestResults.
        /// </summary>
        protected virtual void LoadTestSuites(List<NUnitTestSuite> testSuites, LocalTestRun localTestRun, NUnitEnvironment environment, IBelroDorTracer tracer)
        {
            // Child suites and cases live only under a results element, so a suite without one
            // contributes nothing, nested content included.
            foreach (var testSuite in testSuites.Where(ts => ts.Results != null))
            {
                LoadTestSuites(testSuite.Results!.TestSuites, localTestRun, environment, tracer);

                foreach (NUnitTestCase testCase in testSuite.Results!.TestCases)
                {
                    var localTestResult = LoadTestCaseResult(testCase, environment, tracer);
                    localTestRun.TestResults.Add(localTestResult);
                }
            }
        }

        protected virtual LocalTestResult LoadTestCaseResult(NUnitTestCase testCase, NUnitEnvironment? environment, IBelroDorTracer tracer)
        {
            // The name is split before the result is built; for a name without '(' arguments stays
            // null and no property is added below.
            SplitNUnitTestName(testCase.Name, out string? className, out string? methodName, out string[]? arguments);
            var result = new LocalTestResult
            {
                Outcome = GetOutcome(testCase.Result!, tracer),
                ErrorMessage = testCase.Failure?.Message,
                ErrorStackTrace = testCase.Failure?.StackTrace,
                StdOut = testCase.Reason?.Message,
                Duration = GetDuration(testCase.Duration),
                ComputerName = environment?.MachineName,
                Name = testCase.Name,
                ClassName = className,
                MethodName = methodName
            };
            // Falls back to an empty list when the parser is null or returns null, so StepResults
            // is never null here.
            result.StepResults = _stdOutStepResultParser?.GetStepResults(result.StdOut) ?? new List<TestRunTestStepResult>();

            if (arguments != null)
            {
                result.AddProperty(ArgumentsPropertyName, arguments);
            }

            return result;
        }

        /// <summary>
        /// Worked example: for Ns.Calc.Add(1,"x") the arguments become 1 and x, className is
        /// Ns.Calc and methodName is Add. For plain Add, className is null and methodName is Add. A
        /// null name leaves all three null.
        /// </summary>
        public static void SplitNUnitTestName(string? testCaseName, out string? className, out string? methodName, out string[]? arguments)
        {
            arguments = null;
            className = null;
            methodName = null;

            if (testCaseName == null)
            {
                return;
            }

            // Only the first '(' counts, and the argument list is cut off before the dot search,
            // so dots inside arguments never move the class/method split.
            int parenthesisPos = testCaseName.IndexOf('(');
            if (parenthesisPos >= 0)
            {
                string argumentList = testCaseName.Substring(parenthesisPos + 1).TrimEnd(')');
                testCaseName = testCaseName.Substring(0, parenthesisPos);

                // Splits on every comma, even inside quoted values, and strips quote characters
                // only at the ends of each piece while keeping spaces, so M(1, 2) gives "1" and "
                // 2".
                arguments = argumentList.Split(',').Select(p => p.Trim('"')).ToArray();
            }

            // The last dot is used so namespaces stay in the class name: A.B.C.M gives class A.B.C
            // and method M.
            int lastDotPos = testCaseName.LastIndexOf('.');
            if (lastDotPos < 0)
            {
                className = null;
                methodName = testCaseName;
                return;
            }

            className = testCaseName.Substring(0, lastDotPos);
            methodName = testCaseName.Substring(lastDotPos + 1);
        }

        /// <summary>
        /// The time attribute is seconds as a decimal number, e.g. "1.25" gives 1.25 s; missing or
        /// unparseable values give null. Parsing uses the invariant culture.
        /// </summary>
        private TimeSpan? GetDuration(string? duration)
        {
            // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            // separator, so "1e-3" gives 1 ms and "1,000" gives null.
            if (string.IsNullOrEmpty(duration) || !double.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out double durationNum))
            {
                return null;
            }

            return TimeSpan.FromSeconds(durationNum);
        }

        protected virtual TestOutcome GetOutcome(string? testCaseResult, IBelroDorTracer tracer)
        {
            // Matching is on the lowercased value, so Success and SUCCESS both map to Passed; both
            // error and failure become Failed.
            var result = testCaseResult?.ToLowerInvariant() switch
            {
                "success" => TestOutcome.Passed,
                "error" => TestOutcome.Failed,
                "failure" => TestOutcome.Failed,
                "ignored" => TestOutcome.NotExecuted,
                "inconclusive" => TestOutcome.Inconclusive,
                "notrunnable" => TestOutcome.NotRunnable,
                _ => (TestOutcome?)null
            };
            if (result != null)
            {
                return result.Value;
            }

            // Fallback for values spelled like a TestOutcome member, matched case-insensitively
            // after trimming, so " Passed " gives Passed.
            if (testCaseResult != null && Enum.TryParse(testCaseResult.Trim(), true, out TestOutcome knownOutcome))
            {
                return knownOutcome;
            }

            tracer.TraceWarning(WarningCode.LoaderUnknownNUnit2XmlOutcome, $"Unknown outcome in result file: '{testCaseResult}', will be treated as 'NotExecuted'");
            return TestOutcome.Unknown;
        }

        /// <summary>
        /// The date is parsed with the current culture and, lacking an offset, gets the local one.
        /// A parseable time attribute is then added to it, so a date at midnight plus 14:30:00
        /// gives 14:30 that day. A missing or bad date gives null even when the time is valid.
        /// </summary>
        protected DateTimeOffset? GetTime(string? date, string? time)
        {
            if (string.IsNullOrEmpty(date) || !DateTimeOffset.TryParse(date, out var timestamp))
            {
                return null;
            }

            if (!string.IsNullOrEmpty(time) && TimeSpan.TryParse(time, out var timeSpan))
            {
                timestamp += timeSpan;
            }

            return timestamp;
        }

        /// <summary>
        /// Builds a fresh XmlSerializer on each call; the reader ignores DTDs and has no resolver,
        /// so document type declarations are skipped and no external resources are fetched.
        /// </summary>
        private NUnitTestResults Deserialize(string xmlContent)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(NUnitTestResults));
                var reader = XmlReader.Create(new StringReader(xmlContent), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
                return (NUnitTestResults)serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                // Any parse failure is wrapped in a BelroDorException carrying the inner message.
                throw new BelroDorException(ErrorCode.NUnit2XmlResultLoaderUnableToParse, $"Unable to parse test result file: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Root of the document; XmlSerializer skips attributes and elements with no matching
        /// member here, so extra data in the file is ignored.
        /// </summary>
        [XmlType("test-results")]
        public class NUnitTestResults
        {
            [XmlAttribute("name")]
            public string? Name { get; set; }

            [XmlAttribute("date")]
            public string? Date { get; set; }

            [XmlAttribute("time")]
            public string? Time { get; set; }

            [XmlElement("environment")]
            public NUnitEnvironment? Environment { get; set; }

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
            /// Null when the suite has no results element; LoadTestSuites then skips the suite.
            /// </summary>
            [XmlElement("results")]
            public NUnitTestSuiteResults? Results { get; set; }
        }

        public class NUnitTestSuiteResults
        {
            [XmlElement("test-suite")]
            public List<NUnitTestSuite> TestSuites { get; set; } = new List<NUnitTestSuite>();

            [XmlElement("test-case")]
            public List<NUnitTestCase> TestCases { get; set; } = new List<NUnitTestCase>();
        }

        public class NUnitTestCase
        {
            [XmlAttribute("name")]
            public string? Name { get; set; }

            [XmlAttribute("result")]
            public string? Result { get; set; }

            [XmlAttribute("time")]
            public string? Duration { get; set; }

            [XmlAttribute("description")]
            public string? Description { get; set; }

            [XmlElement("failure")]
            public NUnitFailure? Failure { get; set; }

            [XmlElement("reason")]
            public NUnitReason? Reason { get; set; }

            [XmlArray("properties")]
            public List<NUnitProperty> Properties { get; set; } = new List<NUnitProperty>();
        }

        public class NUnitReason
        {
            [XmlElement("message")]
            public string? Message { get; set; }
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
    }
}

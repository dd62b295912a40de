/*
 * Loads Behave (Python) JUnit XML through the shared JUnit base loader and adds Behave-specific
 * handling. A NotImplementedError whose message starts with "STEP:" is reported as Pending.
 * Per-step results are rebuilt from the captured stdout of each test case, between the
 * @scenario.begin and @scenario.end marker lines. Each step line gives an outcome and a duration.
 * The test case's error message is attached to the first failed step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.Tracing;

namespace BelroDor.PublishTestResults.Loaders
{
    public class PythonBehaveJUnitXmlResultLoader : JUnitXmlResultLoaderBase
    {
        protected override string TestFrameworkIdentifier => "executor://behave/";
        public override string ServiceDescription => "PythonBehaveXml: Behave (Python) JUnit XML result";

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            // Both the configured format name and a case-insensitive .xml extension are required,
            // so "out.XML" is accepted but a .json file is not.
            return args.TestResultConfiguration.IsResultFormat("PythonBehaveXml") &&
                   ".xml".Equals(global::BelroDor.IO.Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        protected override TestOutcome GetOutcome(string testCaseStatus, JUnitTestCase testCase, IBelroDorTracer tracer)
        {
            // Behave marks unimplemented steps with this error type and a "STEP:" prefix, so they
            // count as pending rather than failed. Anything else uses the base rules.
            if (testCase.Error?.Type == "NotImplementedError" &&
                testCase.Error?.Message?.StartsWith("STEP:") == true)
                return TestOutcome.Pending;

            return base.GetOutcome(testCaseStatus, testCase, tracer);
        }

        protected override List<TestRunTestStepResult> GetStepResults(JUnitTestCase testCase, JUnitTestSuite testSuite, LocalTestResult testResult, TestResultLoaderProviderArgs args)
        {
            // Returns null, not an empty list, when there is no stdout or no marker pair.
            if (string.IsNullOrWhiteSpace(testResult.StdOut))
                return null;

            // With Singleline and a greedy group, the match runs from the first begin marker to
            // the last end marker, each on a line of its own.
            var scenarioRunMatch = Regex.Match(testResult.StdOut, @"^@scenario\.begin$(?<result>.*)^@scenario\.end$", RegexOptions.Multiline | RegexOptions.Singleline);
            if (!scenarioRunMatch.Success)
                return null;

            // Each step line must end with "... <word> in <digit...>", for example "... passed in
            // 0.002s", which gives outcome "passed" and time "0.002s".
            var stepMatches = Regex.Matches(scenarioRunMatch.Groups["result"].Value, @"\.\.\. (?<outcome>\w+) in (?<time>\d\S*)$", RegexOptions.Multiline);

            var stepResults = new List<TestRunTestStepResult>();

            foreach (Match stepMatch in stepMatches)
            {
                stepResults.Add(new TestRunTestStepResult
                {
                    Outcome = GetStepOutcome(stepMatch.Groups["outcome"].Value),
                    Duration = GetStepDuration(stepMatch.Groups["time"].Value)
                });
            }

            //the error is related to the first failed step
            var failedStepResults = stepResults.Where(sr => sr.Outcome == TestOutcome.Failed).ToArray();

            // The error message goes to the first failed step; any further failed steps get
            // "N/A" here.
            if (failedStepResults.Length > 0)
            {
                failedStepResults[0].ErrorMessage = testResult.ErrorMessage;
                foreach (var failedStepResult in failedStepResults.Skip(1))
                {
                    failedStepResult.ErrorMessage = "N/A";
                }
            }

            return stepResults;
        }

        private TimeSpan? GetStepDuration(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // The time must end in a digit followed by "s": "0.002s" parses with the invariant
            // culture to 2 ms, while "1.5ms" or "2m" give null.
            if (Regex.IsMatch(value, @"\ds$") &&
                double.TryParse((value).Substring(0, value.Length - 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
                return TimeSpan.FromSeconds(seconds);
            return null;
        }

        private TestOutcome GetStepOutcome(string value)
        {
            // Matching ignores case. Undefined steps count as failed, and any other word, such as
            // "untested", counts as Unknown.
            switch (value.ToLowerInvariant())
            {
                case "passed":
                    return TestOutcome.Passed;
                case "failed":
                case "undefined":
                    return TestOutcome.Failed;
                case "skipped":
                    return TestOutcome.NotExecuted;
                default:
                    return TestOutcome.Unknown;
            }
        }
    }
}

/*
 * Reads a Visual Studio TRX file into a LocalTestRun. It takes the run's name and times from the
 * root, adds one definition per UnitTest, then attaches each UnitTestResult to the definition
 * whose Id equals its testId. Nested InnerResults become child results through recursion.
 * Malformed timestamps or durations throw and abort the whole load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class TrxLoader : ITestResultLoader
    {
        /// <summary>
        /// Prefixed to local names to form namespaced XNames; elements in any other namespace are
        /// not found.
        /// </summary>
        private const string TrxNamespace = "{http://microsoft.com/schemas/VisualStudio/TeamTest/2010}";

        private readonly BelroDorTracer _tracer;

        /// <summary>
        /// Optional; with no tracer, outcome warnings are dropped.
        /// </summary>
        public TrxLoader(BelroDorTracer tracer = null)
        {
            _tracer = tracer;
        }

        public string Name => "TRX";

        public LocalTestRun LoadTestResult(string trxFilePath)
        {
            var xDocument = Load(trxFilePath);
            var localTestRun = new LocalTestRun();

            // Elements on the document checks only the root, so TestRun must be the root element,
            // whereas the later Descendants lookups search the whole tree.
            XElement testRunElm = xDocument.Elements(TrxNamespace + "TestRun").FirstOrDefault();
            if (testRunElm != null)
            {
                localTestRun.Name = testRunElm.Attribute("name")?.Value;
                XElement timeElm = testRunElm.Elements(TrxNamespace + "Times").FirstOrDefault();
                if (timeElm != null)
                {
                    localTestRun.StartTime = ParseDateTime(timeElm.Attribute("start")?.Value);
                    localTestRun.FinishTime = ParseDateTime(timeElm.Attribute("finish")?.Value);
                }
            }

            XElement testDefinitionsElm = xDocument.Descendants(TrxNamespace + "TestDefinitions").FirstOrDefault();
            if (testDefinitionsElm != null)
            {
                foreach (var unitTestElm in testDefinitionsElm.Elements(TrxNamespace + "UnitTest"))
                {
                    // A missing attribute leaves the matching property null rather than failing.
                    var unitTest = new TestRunUnitTestDefinition
                    {
                        Id = unitTestElm.Attribute("id")?.Value,
                        Name = unitTestElm.Attribute("name")?.Value,
                    };

                    XElement unitTestMethodElm = unitTestElm.Elements(TrxNamespace + "TestMethod").FirstOrDefault();
                    if (unitTestMethodElm != null)
                    {
                        unitTest.ClassName = unitTestMethodElm.Attribute("className")?.Value;
                        unitTest.MethodName = unitTestMethodElm.Attribute("name")?.Value;
                        unitTest.AdapterTypeName = unitTestMethodElm.Attribute("adapterTypeName")?.Value;
                    }

                    XElement executionElm = unitTestElm.Elements(TrxNamespace + "Execution").FirstOrDefault();
                    if (executionElm != null)
                    {
                        unitTest.PrimaryExecutionId = executionElm.Attribute("id")?.Value;
                    }

                    localTestRun.TestDefinitions.Add(unitTest);
                }
            }

            XElement resultsElm = xDocument.Descendants(TrxNamespace + "Results").FirstOrDefault();
            // Definitions must be loaded first: the lookup returns the Results list of the first
            // definition with that Id, and results whose testId matches none are skipped.
            ParseResults(resultsElm, testId => localTestRun.TestDefinitions.FirstOrDefault(d => d.Id == testId)?.Results);
            return localTestRun;
        }

        private void ParseResults(XElement containerElm, Func<string, List<TestRunUnitTestResult>> getResultsContainer)
        {
            if (containerElm == null)
                return;

            foreach (var unitTestResultElm in containerElm.Elements(TrxNamespace + "UnitTestResult"))
            {
                string testId = unitTestResultElm.Attribute("testId")?.Value;
                // A null container means there is nowhere to put the result, so the entire
                // element, including its inner results, is ignored.
                List<TestRunUnitTestResult> resultsContainer = getResultsContainer(testId);
                if (resultsContainer == null)
                    continue;

                var result = new TestRunUnitTestResult();
                result.ExecutionId = unitTestResultElm.Attribute("executionId")?.Value;
                result.Outcome = ParseTrxOutcome(unitTestResultElm.Attribute("outcome")?.Value);
                result.ComputerName = unitTestResultElm.Attribute("computerName")?.Value;
                result.Name = unitTestResultElm.Attribute("testName")?.Value;
                result.ResultType = unitTestResultElm.Attribute("resultType")?.Value;
                result.DataRowInfo = unitTestResultElm.Attribute("dataRowInfo")?.Value;
                result.Duration = ParseTimeSpan(unitTestResultElm.Attribute("duration")?.Value);
                result.StartTime = ParseDateTime(unitTestResultElm.Attribute("startTime")?.Value);
                result.EndTime = ParseDateTime(unitTestResultElm.Attribute("endTime")?.Value);

                XElement outputElm = unitTestResultElm.Elements(TrxNamespace + "Output").FirstOrDefault();
                if (outputElm != null)
                {
                    result.StdOut = outputElm.Elements(TrxNamespace + "StdOut").FirstOrDefault()?.Value;
                    result.StdErr = outputElm.Elements(TrxNamespace + "StdErr").FirstOrDefault()?.Value;

                    XElement errorInfoElm = outputElm.Elements(TrxNamespace + "ErrorInfo").FirstOrDefault();
                    if (errorInfoElm != null)
                    {
                        result.ErrorMessage = errorInfoElm.Elements(TrxNamespace + "Message").FirstOrDefault()?.Value;
                        result.ErrorStackTrace = errorInfoElm.Elements(TrxNamespace + "StackTrace").FirstOrDefault()
                            ?.Value;
                    }
                }

                XElement innerResultsElm =
                    unitTestResultElm.Elements(TrxNamespace + "InnerResults").FirstOrDefault();
                // Inner results go into the parent's InnerResults whatever their testId, and the
                // recursion handles nesting to any depth.
                ParseResults(innerResultsElm, _ => result.InnerResults);

                // The result is added only after its inner results are filled in.
                resultsContainer.Add(result);
            }
        }

        /// <summary>
        /// A missing, blank or unrecognized outcome is logged and mapped to Unknown; recognized
        /// names are matched case-insensitively after trimming, so " passed " gives Passed.
        /// </summary>
        private TestOutcome ParseTrxOutcome(string outcome)
        {
            if (string.IsNullOrWhiteSpace(outcome))
            {
                _tracer?.TraceWarning("Missing outcome, will be treated as 'NotExecuted'");
                return TestOutcome.Unknown;
            }

            if (Enum.TryParse(outcome.Trim(), true, out TestOutcome testOutcome))
            {
                return testOutcome;
            }

            _tracer?.TraceWarning($"Unknown outcome: '{outcome}', will be treated as 'NotExecuted'");
            return TestOutcome.Unknown;
        }

        /// <summary>
        /// Empty or missing gives null, while a malformed value makes TimeSpan.Parse throw; for
        /// example "00:00:01.5000000" parses to 1.5 seconds.
        /// </summary>
        private TimeSpan? ParseTimeSpan(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            return TimeSpan.Parse(value);
        }

        /// <summary>
        /// Empty or missing gives null; DateTime.Parse uses the current culture and throws
        /// FormatException on text it cannot read.
        /// </summary>
        private DateTime? ParseDateTime(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            return DateTime.Parse(value);
        }

        private XDocument Load(string path)
        {
            // The reader is disposed once XDocument.Load has read the whole file into memory.
            using (var streamReader = new StreamReader(path))
            {
                return XDocument.Load(streamReader);
            }
        }
    }
}

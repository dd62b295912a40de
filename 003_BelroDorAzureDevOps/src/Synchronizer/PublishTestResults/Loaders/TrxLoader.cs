/*
 * Reads a TRX test result file into a LocalTestRun in two passes over the XML. The first pass
 * takes the run name and times and every UnitTest definition with its class, method, adapter and
 * execution id. The second takes every UnitTestResult and attaches it to the definition whose id
 * equals its testId, parsing nested results recursively into the parent's InnerResults. Missing
 * elements and attributes leave fields null, but date and duration values that are present yet
 * unreadable throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Loaders
{
    public class TrxLoader : ITestResultLoader
    {
        /// <summary>
        /// Namespace of TRX elements in the braced form that XName accepts when concatenated with a
        /// local name. Attributes are unqualified and looked up by bare name.
        /// </summary>
        const string TrxNamespace = "{http://microsoft.com/schemas/VisualStudio/TeamTest/2010}";
        private readonly BelroDorTracer _tracer;

        /// <summary>
        /// The tracer is optional; without one, outcome warnings are simply not written.
        /// </summary>
        public TrxLoader(BelroDorTracer tracer = null)
        {
            _tracer = tracer;
        }

        public string Name { get { return "TRX"; } }

        public LocalTestRun LoadTestResult(string trxFilePath)
        {
            var xml = Load(trxFilePath);

            var localTestRun = new LocalTestRun();

            // The TestRun root is optional; without it, the name and run times stay null.
            var testRun = xml.Elements(TrxNamespace + "TestRun").FirstOrDefault();
            if (testRun != null)
            {
                localTestRun.Name = testRun.Attribute("name")?.Value;
                var times = testRun.Elements(TrxNamespace + "Times").FirstOrDefault();
                if (times != null)
                {
                    localTestRun.StartTime = ParseDateTime(times.Attribute("start")?.Value);
                    localTestRun.FinishTime = ParseDateTime(times.Attribute("finish")?.Value);
                }
            }

            // Descendants finds the first TestDefinitions element at any depth. Only its UnitTest
            // children are read, so other definition kinds are ignored.
            var testDefinitionsElm = xml
                .Descendants(TrxNamespace + "TestDefinitions")
                .FirstOrDefault();

            if (testDefinitionsElm != null)
            {
                var unitTests = testDefinitionsElm.Elements(TrxNamespace + "UnitTest");
                foreach (var unitTest in unitTests)
                {
                    var testDefinition = new TestRunUnitTestDefinition
                    {
                        Id = unitTest.Attribute("id")?.Value,
                        Name = unitTest.Attribute("name")?.Value
                    };

                    var testMethod = unitTest.Elements(TrxNamespace + "TestMethod").FirstOrDefault();
                    if (testMethod != null)
                    {
                        testDefinition.ClassName = testMethod.Attribute("className")?.Value;
                        testDefinition.MethodName = testMethod.Attribute("name")?.Value;
                        testDefinition.AdapterTypeName = testMethod.Attribute("adapterTypeName")?.Value;
                    }

                    var execution = unitTest.Elements(TrxNamespace + "Execution").FirstOrDefault();
                    if (execution != null)
                    {
                        testDefinition.PrimaryExecutionId = execution.Attribute("id")?.Value;
                    }

                    localTestRun.TestDefinitions.Add(testDefinition);
                }
            }

            var resultsElm = xml
                .Descendants(TrxNamespace + "Results")
                .FirstOrDefault();

            // Definitions must be collected first, because each result finds its list by looking
            // up a definition id. A result whose testId matches no definition, or that has no
            // testId, is dropped.
            ParseResults(resultsElm, testId => localTestRun.TestDefinitions.FirstOrDefault(d => d.Id == testId)?.Results);
            return localTestRun;
        }

        /// <summary>
        /// Serves both top-level and nested results: the callback decides where each parsed result
        /// is stored. A null container element, or a null list from the callback, skips that
        /// element.
        /// </summary>
        private void ParseResults(XElement containerElm, Func<string, List<TestRunUnitTestResult>> getResultsContainer)
        {
            if (containerElm == null)
                return;

            var unitTestResults = containerElm.Elements(TrxNamespace + "UnitTestResult");
            foreach (var resultElm in unitTestResults)
            {
                var testId = resultElm.Attribute("testId")?.Value;
                var resultsContainer = getResultsContainer(testId);
                if (resultsContainer == null) 
                    continue;

                var result = new TestRunUnitTestResult
                {
                    ExecutionId = resultElm.Attribute("executionId")?.Value,
                    Outcome = ParseTrxOutcome(resultElm.Attribute("outcome")?.Value),
                    ComputerName = resultElm.Attribute("computerName")?.Value,
                    Name = resultElm.Attribute("testName")?.Value,
                    ResultType = resultElm.Attribute("resultType")?.Value,
                    DataRowInfo = resultElm.Attribute("dataRowInfo")?.Value,
                    Duration = ParseTimeSpan(resultElm.Attribute("duration")?.Value),
                    StartTime = ParseDateTime(resultElm.Attribute("startTime")?.Value),
                    EndTime = ParseDateTime(resultElm.Attribute("endTime")?.Value)
                };

                var outputElm = resultElm.Elements(TrxNamespace + "Output").FirstOrDefault();
                if (outputElm != null)
                {
                    result.StdOut = outputElm.Elements(TrxNamespace + "StdOut").FirstOrDefault()?.Value;
                    result.StdErr = outputElm.Elements(TrxNamespace + "StdErr").FirstOrDefault()?.Value;

                    var errorInfoElm = outputElm.Elements(TrxNamespace + "ErrorInfo").FirstOrDefault();
                    if (errorInfoElm != null)
                    {
                        result.ErrorMessage = errorInfoElm.Elements(TrxNamespace + "Message").FirstOrDefault()?.Value;
                        result.ErrorStackTrace = errorInfoElm.Elements(TrxNamespace + "StackTrace").FirstOrDefault()?.Value;
                    }
                }

                var innerResultsElm = resultElm.Elements(TrxNamespace + "InnerResults").FirstOrDefault();
                // The inner callback ignores the id and always returns this result's InnerResults,
                // so every nested UnitTestResult lands under its parent whatever its testId. The
                // parent is added to its own container only after its children are parsed.
                ParseResults(innerResultsElm, innerTestId => result.InnerResults);

                resultsContainer.Add(result);
            }
        }

        /// <summary>
        /// Blank outcomes, and values that do not match a TestOutcome name case-insensitively after
        /// trimming, give TestOutcome.Unknown with a trace warning. For example, "passed " parses
        /// as Passed.
        /// </summary>
        private TestOutcome ParseTrxOutcome(string outcome)
        {
            if (string.IsNullOrWhiteSpace(outcome))
            {
                _tracer?.TraceWarning($"Missing outcome, will be treated as 'NotExecuted'");
                return TestOutcome.Unknown;
            }

            if (Enum.TryParse<TestOutcome>(outcome.Trim(), true, out TestOutcome outcomeEnum))
            {
                return outcomeEnum;
            }

            _tracer?.TraceWarning($"Unknown outcome in result file: '{outcome}', will be treated as 'NotExecuted'");
            return TestOutcome.Unknown;
        }

        /// <summary>
        /// Text such as "00:00:01.5000000" parses to 1.5 seconds. Empty or missing text gives null,
        /// and malformed text throws FormatException.
        /// </summary>
        private TimeSpan? ParseTimeSpan(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            return TimeSpan.Parse(value);
        }

        /// <summary>
        /// Uses DateTime.Parse with the current culture: missing values give null, but unreadable
        /// ones throw.
        /// </summary>
        private DateTime? ParseDateTime(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            return DateTime.Parse(value);
        }

        /// <summary>
        /// The reader is disposed as soon as the document has been loaded into memory.
        /// </summary>
        private XDocument Load(string path)
        {
            using (var streamReader = new StreamReader(path))
            {
                return XDocument.Load(streamReader);
            }
        }
    }
}

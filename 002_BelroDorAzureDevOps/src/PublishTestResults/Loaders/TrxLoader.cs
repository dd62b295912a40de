/*
 * Reads a Visual Studio TRX result file into a LocalTestRun in three passes over the XML. The
 * TestRun element gives name, times and deployment folder, TestDefinitions gives one definition
 * per unit test, and Results are attached to definitions by matching test id. ParseResults
 * recurses into InnerResults, loads result files as base64 attachments from the deployment 'In'
 * folder and parses SpecFlow step results from standard output. Missing elements or attributes
 * leave values null, while present but malformed times or durations throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.SpecFlow;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class TrxLoader : ITestResultLoader
    {
        /// <summary>
        /// Expanded-name prefix for every TRX element; without it Elements and Descendants find
        /// nothing, because TRX elements are namespaced.
        /// </summary>
        private const string TrxNamespace = "{http://microsoft.com/schemas/VisualStudio/TeamTest/2010}";
        private readonly IStdOutStepResultParser _specFlowStepResultParser;

        public TrxLoader(IStdOutStepResultParser specFlowStepResultParser = null)
        {
            _specFlowStepResultParser = specFlowStepResultParser ?? new SpecFlowStepResultParser();
        }

        public string ServiceDescription => "TRX: .NET test result (for SpecFlow)";

        public bool CanProcess(TestResultLoaderProviderArgs args)
        {
            // Accepts either configured format name, 'Trx' or 'Trx (default)', but only for files
            // with a .trx extension in any case.
            return (args.TestResultConfiguration.IsFileFormat("Trx") || args.TestResultConfiguration.IsFileFormat("Trx (default)")) && ".trx".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        public LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
        {
            var xDocument = Load(args.TestResultFilePath);

            var localTestRun = new LocalTestRun();
            // Attachments are resolved relative to the folder of the TRX file, falling back to the
            // current directory when GetDirectoryName yields null.
            var deploymentRoot = Path.GetDirectoryName(args.TestResultFilePath) ?? Directory.GetCurrentDirectory();

            // TestRun
            var trxTestRunElm = xDocument.Elements(TrxNamespace + "TestRun").FirstOrDefault();
            // Only a root TestRun element is looked at, since Elements on the document returns
            // just the root; a differently named root leaves name and times null.
            if (trxTestRunElm != null)
            {
                localTestRun.Name = trxTestRunElm.Attribute("name")?.Value;

                var trxTimes = trxTestRunElm.Elements(TrxNamespace + "Times").FirstOrDefault();
                if (trxTimes != null)
                {
                    localTestRun.StartTime = ParseDateTime(trxTimes.Attribute("start")?.Value);
                    localTestRun.FinishTime = ParseDateTime(trxTimes.Attribute("finish")?.Value);
                }

                // Only the first Deployment under TestSettings counts. Its runDeploymentRoot is
                // appended to the TRX folder, e.g. 'results' plus 'run1' gives 'results/run1'.
                var runDeploymentRoot = trxTestRunElm.Elements(TrxNamespace + "TestSettings").SelectMany(ts => ts.Elements(TrxNamespace + "Deployment")).FirstOrDefault()?.Attribute("runDeploymentRoot")?.Value;
                if (runDeploymentRoot != null)
                {
                    deploymentRoot = Path.Combine(deploymentRoot, runDeploymentRoot);
                }
            }

            // TestDefinitions
            var trxTestDefinitionsElm = xDocument.Descendants(TrxNamespace + "TestDefinitions").FirstOrDefault();
            // Descendants finds this section at any depth, unlike the TestRun lookup; only the
            // first TestDefinitions element is read.
            if (trxTestDefinitionsElm != null)
            {
                foreach (var trxUnitTestElm in trxTestDefinitionsElm.Elements(TrxNamespace + "UnitTest"))
                {
                    var testDefinition = new TestRunTestDefinition { Id = trxUnitTestElm.Attribute("id")?.Value, Name = trxUnitTestElm.Attribute("name")?.Value };
                    var testMethodElm = trxUnitTestElm.Elements(TrxNamespace + "TestMethod").FirstOrDefault();
                    if (testMethodElm != null)
                    {
                        testDefinition.ClassName = testMethodElm.Attribute("className")?.Value;
                        testDefinition.MethodName = testMethodElm.Attribute("name")?.Value;

                        var adapterTypeName = testMethodElm.Attribute("adapterTypeName")?.Value;
                        // The first adapterTypeName found becomes the run's framework identifier;
                        // later tests cannot change it, so mixed adapters report only the first
                        // one.
                        if (localTestRun.TestFrameworkIdentifier == null)
                        {
                            localTestRun.TestFrameworkIdentifier = adapterTypeName;
                        }
                    }

                    var executionElm = trxUnitTestElm.Elements(TrxNamespace + "Execution").FirstOrDefault();
                    if (executionElm != null)
                    {
                        testDefinition.PrimaryExecutionId = executionElm.Attribute("id")?.Value;
                    }

                    localTestRun.TestDefinitions.Add(testDefinition);
                }
            }

            // TestRun/Results
            var trxTestResultsElm = xDocument.Descendants(TrxNamespace + "Results").FirstOrDefault();
            // Results go to the definition whose Id equals the result's testId, and a result with
            // no matching definition gets a null container and is dropped in ParseResults. The
            // lookup is a linear search over all definitions for each result.
            ParseResults(trxTestResultsElm, testId => localTestRun.TestDefinitions.FirstOrDefault(d => d.Id == testId)?.Results, args.Tracer, deploymentRoot);

            // Runs without any TestMethod adapterTypeName get 'unknown' rather than null.
            if (localTestRun.TestFrameworkIdentifier == null)
            {
                localTestRun.TestFrameworkIdentifier = "unknown";
            }

            return localTestRun;
        }

        /// <summary>
        /// Adds a TestRunTestResult for each UnitTestResult child of the container to the list
        /// chosen by getResultsContainer; a null container element yields nothing, which ends the
        /// recursion.
        /// </summary>
        private void ParseResults(XElement containerElm, Func<string, List<TestRunTestResult>> getResultsContainer, Tracing.IBelroDorTracer tracer, string deploymentRoot)
        {
            if (containerElm == null)
            {
                return;
            }

            foreach (var resultElm in containerElm.Elements(TrxNamespace + "UnitTestResult"))
            {
                var testId = resultElm.Attribute("testId")?.Value;
                var resultsContainer = getResultsContainer(testId);
                if (resultsContainer == null)
                {
                    continue;
                }

                var trxTestResult = new TestRunTestResult();
                trxTestResult.Outcome = ParseTrxOutcome(resultElm.Attribute("outcome")?.Value, tracer);
                trxTestResult.ComputerName = resultElm.Attribute("computerName")?.Value;
                trxTestResult.Name = resultElm.Attribute("testName")?.Value;
                trxTestResult.Duration = ParseTimeSpan(resultElm.Attribute("duration")?.Value);
                trxTestResult.StartTime = ParseDateTime(resultElm.Attribute("startTime")?.Value);
                trxTestResult.EndTime = ParseDateTime(resultElm.Attribute("endTime")?.Value);

                var executionId = resultElm.Attribute("executionId")?.Value;
                var relativeResultsDirectory = NormalizeDirectorySeparators(resultElm.Attribute("relativeResultsDirectory")?.Value);
                trxTestResult.ExecutionId = executionId;
                trxTestResult.ResultType = resultElm.Attribute("resultType")?.Value;
                trxTestResult.DataRowInfo = resultElm.Attribute("dataRowInfo")?.Value;

                var stdOutputElm = resultElm.Elements(TrxNamespace + "Output").FirstOrDefault();
                if (stdOutputElm != null)
                {
                    trxTestResult.StdOut = stdOutputElm.Elements(TrxNamespace + "StdOut").FirstOrDefault()?.Value;
                    trxTestResult.StdErr = stdOutputElm.Elements(TrxNamespace + "StdErr").FirstOrDefault()?.Value;

                    var errorInfoElm = stdOutputElm.Elements(TrxNamespace + "ErrorInfo").FirstOrDefault();
                    if (errorInfoElm != null)
                    {
                        trxTestResult.ErrorMessage = errorInfoElm.Elements(TrxNamespace + "Message").FirstOrDefault()?.Value;
                        trxTestResult.ErrorStackTrace = errorInfoElm.Elements(TrxNamespace + "StackTrace").FirstOrDefault()?.Value;
                    }
                }

                // Attachment files are looked up at deploymentRoot/In/(relativeResultsDirectory,
                // else executionId, else '.')/path. E.g. root 'r', directory 'abc' and path
                // 'shot.png' give r/In/abc/shot.png made absolute. Missing files are traced and
                // skipped rather than failing the load.
                foreach (var resultFileElm in resultElm.Elements(TrxNamespace + "ResultFiles").SelectMany(rfs => rfs.Elements(TrxNamespace + "ResultFile")))
                {
                    var path = NormalizeDirectorySeparators(resultFileElm.Attribute("path")?.Value);
                    if (path == null) continue;
                    var fullPath = Path.GetFullPath(Path.Combine(deploymentRoot, "In", relativeResultsDirectory ?? executionId ?? ".", path));
                    if (!File.Exists(fullPath))
                    {
                        tracer?.TraceWarning($"Unable to find attachment file '{fullPath}'. Ignored.");
                        continue;
                    }

                    // The whole file is read into memory and stored as base64 together with its
                    // file name.
                    var imageBase64 = Convert.ToBase64String(File.ReadAllBytes(fullPath));
                    trxTestResult.Attachments.Add(new TestRunAttachment { FileName = Path.GetFileName(fullPath), Base64Content = imageBase64 });
                }

                // Runs after the output is read, so a result without an Output element passes null
                // StdOut to the parser.
                trxTestResult.StepResults = _specFlowStepResultParser.GetStepResults(trxTestResult.StdOut);

                // nested InnerResults
                var innerResultsElm = resultElm.Elements(TrxNamespace + "InnerResults").FirstOrDefault();
                // Inner results are collected under this result: the container function ignores
                // their testId and returns this result's InnerResults, so they are never dropped
                // for lacking a definition.
                ParseResults(innerResultsElm, _ => trxTestResult.InnerResults, tracer, deploymentRoot);

                resultsContainer.Add(trxTestResult);
            }
        }

        private string NormalizeDirectorySeparators(string path)
        {
            return BelroDorConfigurationLoader.NormalizeDirectorySeparators(path);
        }

        /// <summary>
        /// Outcome names are matched to TestOutcome case-insensitively after trimming; missing or
        /// unknown text is traced and mapped to Unknown.
        /// </summary>
        private TestOutcome ParseTrxOutcome(string outcome, Tracing.IBelroDorTracer tracer)
        {
            if (string.IsNullOrWhiteSpace(outcome))
            {
                tracer?.TraceWarning($"Missing outcome, will be treated as 'NotExecuted'");
                return TestOutcome.Unknown;
            }

            if (Enum.TryParse(outcome.Trim(), true, out TestOutcome testOutcome))
            {
                return testOutcome;
            }

            tracer?.TraceWarning($"Unknown outcome in result file: '{outcome}', will be treated as 'NotExecuted'");
            return TestOutcome.Unknown;
        }

        /// <summary>
        /// Empty text gives null, e.g. '00:00:01.5' parses to 1.5 seconds, and text TimeSpan.Parse
        /// cannot read throws FormatException.
        /// </summary>
        private TimeSpan? ParseTimeSpan(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            return TimeSpan.Parse(value);
        }

        /// <summary>
        /// Empty text gives null; otherwise DateTime.Parse applies the current culture and throws
        /// on unreadable text, unlike the lenient NUnit loader.
        /// </summary>
        private DateTime? ParseDateTime(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            return DateTime.Parse(value);
        }

        /// <summary>
        /// The reader is disposed once XDocument.Load has built the whole tree, so the file is not
        /// kept open.
        /// </summary>
        private XDocument Load(string path)
        {
            using (var reader = new StreamReader(path))
            {
                return XDocument.Load(reader);
            }
        }
    }
}

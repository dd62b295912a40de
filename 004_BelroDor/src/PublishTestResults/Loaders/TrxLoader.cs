/*
 * Reads a .NET TRX XML file into a LocalTestRun. It first takes the run name, times and deployment
 * root from the TestRun element. Next it collects the test definitions keyed by id, and then walks
 * the results, joining each one to its definition by testId and recursing into inner results.
 * Attached files are resolved below the deployment root, read from disk and stored as base64, and
 * paths that leave the result folder are skipped. Step results are parsed from each result's
 * stdout. Step-level attachment references are then matched by file name to the result-level
 * attachments read earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BelroDor.Configuration;
using BelroDor.IO;
using BelroDor.Plugins;
using BelroDor.SpecFlow;
using BelroDor.Tracing;

namespace BelroDor.PublishTestResults.Loaders
{
    public class TrxLoader : ITestResultLoader
    {
        /// <summary>
        /// Per-definition data from TestDefinitions/UnitTest, looked up by Id while results are
        /// parsed so each result gets its class, method, name and categories.
        /// </summary>
        private class TestRunTestDefinitionData
        {
            internal string Id { get; set; }
            public string Name { get; set; }
            public string ClassName { get; set; }
            public string MethodName { get; set; }

            public List<string> Categories { get; } = new List<string>();
        }

        /// <summary>
        /// Element names are built by prefixing this namespace in braces, the XName form. A lookup
        /// without it finds nothing in a namespaced TRX document.
        /// </summary>
        private const string TrxNamespace = "{http://microsoft.com/schemas/VisualStudio/TeamTest/2010}";

        /// <summary>
        /// These attribute names double as the property keys under which the raw attribute values
        /// are copied onto each LocalTestResult.
        /// </summary>
        public const string ResultTypeAttributeName = "resultType";
        public const string DataRowInfoAttributeName = "dataRowInfo";

        private readonly IStdOutStepResultParser _stdOutStepResultParser;

        public TrxLoader(IStdOutStepResultParser? stdOutStepResultParser = null)
        {
            // Without an explicit parser, stdout is read in the SpecFlow step format.
            _stdOutStepResultParser = stdOutStepResultParser ?? new SpecFlowStepResultParser();
        }

        public string ServiceDescription => "TRX: .NET test result (for SpecFlow & Reqnroll)";

        public bool CanProcess(TestResultLoaderProviderArgs args)
        {
            // Either format name is accepted, and the extension check ignores case, so "run.TRX"
            // passes but "run.xml" does not.
            return (args.TestResultConfiguration.IsResultFormat("Trx") || args.TestResultConfiguration.IsResultFormat("Trx (default)")) &&
                   ".trx".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        public LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
        {
            var trxDoc = Load(args.TestResultFilePath, args.CommandContext.FileSystem);

            var localTestRun = new LocalTestRun();

            // Attachments are resolved against this folder. When the path has no directory part,
            // the current directory is used instead.
            string deploymentRoot = Path.GetDirectoryName(args.TestResultFilePath) ?? args.CommandContext.FileSystem.Directory.GetCurrentDirectory();

            var testRunElm = trxDoc.Elements(TrxNamespace + "TestRun").FirstOrDefault();
            // A document without a TestRun root yields an empty run marked "unknown".
            if (testRunElm == null)
            {
                localTestRun.TestFrameworkIdentifier = "unknown";
                return localTestRun;
            }

            localTestRun.Name = testRunElm.Attribute("name")?.Value;

            var timesElm = testRunElm.Elements(TrxNamespace + "Times").FirstOrDefault();
            if (timesElm != null)
            {
                localTestRun.StartTime = ParseDateTime(timesElm.Attribute("start")?.Value);
                localTestRun.FinishTime = ParseDateTime(timesElm.Attribute("finish")?.Value);
            }

            // Only the first Deployment element under any TestSettings is considered.
            var testSettingsElm = testRunElm.Elements(TrxNamespace + "TestSettings").SelectMany(ts => ts.Elements(TrxNamespace + "Deployment")).FirstOrDefault();
            var runDeploymentRoot = testSettingsElm?.Attribute("runDeploymentRoot")?.Value;
            // The run deployment root is used only if it resolves inside the result folder. With
            // the file in "out", the value "run1" makes "out/run1" the root, while "../x" is
            // logged and the root stays "out".
            if (runDeploymentRoot != null)
            {
                var runDeploymentFolder = Path.Combine(deploymentRoot, runDeploymentRoot);
                if (IsInFolder(runDeploymentFolder, deploymentRoot, args.CommandContext.FileSystem))
                    deploymentRoot = runDeploymentFolder;
                else
                    args.Tracer.LogVerbose($"The run deployment root '{runDeploymentRoot}' is outside of the test result folder. Ignored.");
            }

            var testRunTestDefinitions = new List<TestRunTestDefinitionData>();

            // Descendants finds the element at any depth, but only the first TestDefinitions
            // element is read.
            var testDefinitionsElm = trxDoc.Descendants(TrxNamespace + "TestDefinitions").FirstOrDefault();
            if (testDefinitionsElm != null)
            {
                foreach (var unitTestElm in testDefinitionsElm.Elements(TrxNamespace + "UnitTest"))
                {
                    var definition = new TestRunTestDefinitionData
                    {
                        Id = unitTestElm.Attribute("id")?.Value,
                        Name = unitTestElm.Attribute("name")?.Value
                    };

                    var testMethodElm = unitTestElm.Elements(TrxNamespace + "TestMethod").FirstOrDefault();
                    if (testMethodElm != null)
                    {
                        definition.ClassName = testMethodElm.Attribute("className")?.Value;
                        definition.MethodName = testMethodElm.Attribute("name")?.Value;
                        var adapterTypeName = testMethodElm.Attribute("adapterTypeName")?.Value;
                        adapterTypeName = HotfixXUnitV3MtpAdapterTypeName(adapterTypeName, testRunElm);
                        // The first non-null adapter type name sets the framework identifier, and
                        // later definitions leave it unchanged.
                        localTestRun.TestFrameworkIdentifier ??= adapterTypeName;
                    }

                    var testCategoryElm = unitTestElm.Elements(TrxNamespace + "TestCategory").FirstOrDefault();
                    if (testCategoryElm != null)
                    {
                        foreach (var testCategoryItemElm in testCategoryElm.Elements(TrxNamespace + "TestCategoryItem"))
                        {
                            // Items without a TestCategory attribute are skipped.
                            var category = testCategoryItemElm.Attribute("TestCategory")?.Value;
                            if (category != null)
                            {
                                definition.Categories.Add(category);
                            }
                        }
                    }

                    testRunTestDefinitions.Add(definition);
                }
            }

            var resultsElm = trxDoc.Descendants(TrxNamespace + "Results").FirstOrDefault();
            ParseResults(resultsElm, testRunTestDefinitions, localTestRun.TestResults, deploymentRoot, args);

            // Stays "unknown" when no definition supplied an adapter type name.
            localTestRun.TestFrameworkIdentifier ??= "unknown";

            return localTestRun;
        }

        private string? HotfixXUnitV3MtpAdapterTypeName(string? adapterTypeName, XElement testRunElm)
        {
            bool IsXUnitV3Mtp() => testRunElm.Elements(TrxNamespace + "TestSettings")
                .Any(ts => ts.Attribute("name")?.Value == "default" && ts.Attribute("id")?.Value == "6c4d5628-128d-4c3b-a1a4-ab366a4594ad");

            if (adapterTypeName != null &&
                Regex.IsMatch(adapterTypeName, @"executor://[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}/[\d+]\.\d+.\d+", RegexOptions.IgnoreCase) &&
                IsXUnitV3Mtp())
                return $"{adapterTypeName}/xUnit.v3.MTP.Hotfix";
            return adapterTypeName;
        }


        /// <summary>
        /// Recursive. A null container ends the recursion, results whose testId matches no
        /// definition are dropped, and each kept result is added to the given container after its
        /// own inner results are filled.
        /// </summary>
        private void ParseResults(XElement? containerElm, List<TestRunTestDefinitionData> definitions, List<LocalTestResult> resultsContainer,
            string deploymentRoot, TestResultLoaderProviderArgs args)
        {
            if (containerElm == null)
                return;

            foreach (var unitTestResultElm in containerElm.Elements(TrxNamespace + "UnitTestResult"))
            {
                string? testId = unitTestResultElm.Attribute("testId")?.Value;
                // A linear search per result. With duplicate ids, the first definition wins.
                var definition = definitions.FirstOrDefault(d => d.Id == testId);
                if (definition != null)
                {
                    var testResult = new LocalTestResult();
                    testResult.TestId = testId;
                    testResult.ClassName = definition.ClassName;
                    testResult.MethodName = definition.MethodName;
                    testResult.TestName = definition.Name;
                    testResult.Categories.AddRange(definition.Categories);
                    // Name comes from the result's testName, while TestName comes from the
                    // definition, so the two can differ, for example for data rows.
                    testResult.Name = unitTestResultElm.Attribute("testName")?.Value;
                    testResult.Outcome = ParseTrxOutcome(unitTestResultElm.Attribute("outcome")?.Value, args.Tracer);
                    testResult.ComputerName = unitTestResultElm.Attribute("computerName")?.Value;

                    // TimeSpan.Parse and DateTimeOffset.Parse throw on malformed text, which
                    // aborts the whole load.
                    testResult.Duration = ParseTimeSpan(unitTestResultElm.Attribute("duration")?.Value);
                    testResult.StartTime = ParseDateTime(unitTestResultElm.Attribute("startTime")?.Value);
                    testResult.EndTime = ParseDateTime(unitTestResultElm.Attribute("endTime")?.Value);

                    var executionId = unitTestResultElm.Attribute("executionId")?.Value;
                    var relativeResultsDirectory = NormalizeDirectorySeparators(unitTestResultElm.Attribute("relativeResultsDirectory")?.Value);
                    testResult.ExecutionId = executionId;

                    var resultType = unitTestResultElm.Attribute(ResultTypeAttributeName)?.Value;
                    if (resultType != null)
                    {
                        testResult.AddProperty(ResultTypeAttributeName, resultType);
                    }

                    var dataRowInfo = unitTestResultElm.Attribute(DataRowInfoAttributeName)?.Value;
                    if (dataRowInfo != null)
                    {
                        testResult.AddProperty(DataRowInfoAttributeName, dataRowInfo);
                    }

                    // Stdout, stderr and error details are read only when an Output element
                    // exists, so they stay null otherwise.
                    var outputElm = unitTestResultElm.Elements(TrxNamespace + "Output").FirstOrDefault();
                    if (outputElm != null)
                    {
                        testResult.StdOut = outputElm.Elements(TrxNamespace + "StdOut").FirstOrDefault()?.Value;
                        testResult.StdErr = outputElm.Elements(TrxNamespace + "StdErr").FirstOrDefault()?.Value;

                        var errElm = outputElm.Elements(TrxNamespace + "ErrorInfo").FirstOrDefault();
                        if (errElm != null)
                        {
                            testResult.ErrorMessage = errElm.Elements(TrxNamespace + "Message").FirstOrDefault()?.Value;
                            testResult.ErrorStackTrace = errElm.Elements(TrxNamespace + "StackTrace").FirstOrDefault()?.Value;
                        }
                    }

                    var resultFilesElm = unitTestResultElm.Elements(TrxNamespace + "ResultFiles").SelectMany(rfs => rfs.Elements(TrxNamespace + "ResultFile"));
                    foreach (var resultFileElm in resultFilesElm)
                    {
                        var attachedFilePath = NormalizeDirectorySeparators(resultFileElm.Attribute("path")?.Value);

                        if (attachedFilePath != null)
                        {
                            var resultFilePath = args.CommandContext.FileSystem.Path.GetFullPath(Path.Combine(
                                deploymentRoot,
                                "In",
                                relativeResultsDirectory ?? executionId ?? ".",
                                attachedFilePath));

                            // Rejects attachment paths such as "../../x" that resolve outside the
                            // deployment root.
                            if (!IsInFolder(resultFilePath, deploymentRoot, args.CommandContext.FileSystem))
                            {
                                args.Tracer.LogVerbose($"Attachment file '{resultFilePath}' is outside of the test result folder. Ignored.");
                                continue;
                            }

                            HandleAttachment(resultFilePath, testResult, args);
                        }
                    }

                    //see https://stackoverflow.com/questions/67651674/visual-studio-test-plugin-does-not-add-standard-output-to-trx-file
                    testResult.StepResults = _stdOutStepResultParser.GetStepResults(testResult.StdOut) ?? new List<TestRunTestStepResult>();

                    // Runs after the result-level attachments above are collected, because it
                    // moves matching files from them into the steps.
                    if (testResult.HasStepResults)
                    {
                        HandleStepResultAttachments(testResult, args);
                    }

                    // Inner results share the same definitions and deployment root, and are added
                    // to this result, not to the top-level list.
                    var innerResultsElm = unitTestResultElm.Elements(TrxNamespace + "InnerResults").FirstOrDefault();
                    ParseResults(innerResultsElm, definitions, testResult.InnerResults, deploymentRoot, args);

                    resultsContainer.Add(testResult);
                }
            }
        }

        /// <summary>
        /// A step attachment with null Base64Content is only a reference. It is removed, and the
        /// first result-level attachment with the same file name, ignoring folders, is moved into
        /// that step. The loop runs over a copy because the step list changes. Each result-level
        /// file moves at most once, so a second reference to the same name finds nothing and is
        /// only logged.
        /// </summary>
        protected virtual void HandleStepResultAttachments(LocalTestResult result, TestResultLoaderProviderArgs args)
        {
            foreach (TestRunTestStepResult stepResult in result.StepResults)
            {
                if (stepResult.Attachments == null || stepResult.Attachments.Count == 0)
                    continue;

                foreach (TestRunAttachment stepAttachment in stepResult.Attachments.ToArray())
                {
                    if (stepAttachment.Base64Content != null)
                        continue;

                    //if this is just a reference to an attachment (with null Base64Content), we let's move it from the step to the result level
                    //we also want to match the attachment, if the reference file references a file in a different path

                    //remove the attachment from the step
                    stepResult.Attachments.Remove(stepAttachment);
                    //search for the real attachment

                    var stepAttachmentFileName = Path.GetFileName(stepAttachment.FileName);
                    // An empty reference file name never matches, so such a reference is dropped
                    // and logged.
                    var resultLevelAttachment = result.Attachments.FirstOrDefault(a => !string.IsNullOrEmpty(stepAttachmentFileName) && Path.GetFileName(a.FileName) == stepAttachmentFileName);
                    if (resultLevelAttachment != null)
                    {
                        //move it to the step
                        result.Attachments.Remove(resultLevelAttachment);
                        stepResult.Attachments.Add(resultLevelAttachment);
                    }
                    else
                    {
                        //notsure this could happen:
                        args.Tracer.LogVerbose($"A reference to an attachment '{stepAttachment.FileName}' has been detected, but no related attached file has been found. Ignored.");
                    }
                }
            }
        }

        /// <summary>
        /// Missing files are warned about and skipped. The stored name keeps only the file name,
        /// which is what the step matching above compares against.
        /// </summary>
        protected virtual void HandleAttachment(string filePath, LocalTestResult testResult, TestResultLoaderProviderArgs args)
        {
            if (!args.CommandContext.FileSystem.File.Exists(filePath))
            {
                args.Tracer.TraceWarning(WarningCode.LoaderTrxUnableToFindAttachment, $"Unable to find attachment file '{filePath}'. Ignored.");
                return;
            }

            var base64Data = Convert.ToBase64String(args.CommandContext.FileSystem.File.ReadAllBytes(filePath));
            testResult.Attachments.Add(new TestRunAttachment { FileName = Path.GetFileName(filePath), Base64Content = base64Data });
        }

        private string? NormalizeDirectorySeparators(string? path) => BelroDorConfigurationLoader.NormalizeDirectorySeparators(path);

        /// <summary>
        /// Both paths are made absolute, trimmed, and given one trailing separator, so folder
        /// "/a/out" does not match "/a/outer/x" and a path equal to the folder counts as inside.
        /// The comparison ignores case.
        /// </summary>
        private static bool IsInFolder(string path, string folder, IFileSystem fileSystem)
        {
            var separators = new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
            var fullFolder = fileSystem.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd(separators) + System.IO.Path.DirectorySeparatorChar;
            var fullPath = fileSystem.Path.GetFullPath(path).TrimEnd(separators) + System.IO.Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empty or unparsable outcomes are warned about and become Unknown. Parsing trims and
        /// ignores case, so " passed " gives Passed.
        /// </summary>
        private TestOutcome ParseTrxOutcome(string? outcome, IBelroDorTracer tracer)
        {
            if (string.IsNullOrWhiteSpace(outcome))
            {
                tracer.TraceWarning(WarningCode.LoaderMissingTrxOutcome, $"Missing outcome, will be treated as 'NotExecuted'");
                return TestOutcome.Unknown;
            }

            if (Enum.TryParse(outcome!.Trim(), true, out TestOutcome ret))
                return ret;

            tracer.TraceWarning(WarningCode.LoaderUnknownTrxOutcome, $"Unknown outcome in result file: '{outcome}', will be treated as 'NotExecuted'");
            return TestOutcome.Unknown;
        }

        private TimeSpan? ParseTimeSpan(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            // Uses the current culture's parsing rules.
            return TimeSpan.Parse(value);
        }

        private DateTimeOffset? ParseDateTime(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            return DateTimeOffset.Parse(value);
        }

        /// <summary>
        /// Reads through the file system abstraction and a StreamReader, and disposes both once the
        /// document is fully loaded into memory.
        /// </summary>
        private XDocument Load(string path, IFileSystem fileSystem)
        {
            using var stream = fileSystem.File.OpenRead(path);
            using var reader = new StreamReader(stream);
            return XDocument.Load(reader);
        }
    }
}

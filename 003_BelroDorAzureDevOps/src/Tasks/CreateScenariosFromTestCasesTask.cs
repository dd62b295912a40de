/*
 * Writes a new Gherkin feature file for each test case in the synchronized suite that has no local
 * scenario yet, then registers those files in a .NET project. Perform returns Skipped unless test
 * suites are synchronized and creating scenarios is enabled; otherwise it asks the suite
 * synchronizer for the remaining test cases. Each one is parsed into scenario data, rendered to
 * feature content by the pull synchronizer, written to disk and passed on to code-behind
 * generation. Errors that EventTracker counts as normal give FailedAndContinue, and other errors
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gherkin;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Gherkin;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.SpecFlow;
using BelroDor.AzureDevOps.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(2, OnDemandResolved = true)]
    public class CreateScenariosFromTestCasesTask : BelroDorTaskBase
    {
        private readonly SyncSettings _settings;
        private readonly BelroDorTracer _tracer;
        private readonly StaticTestSuiteSynchronizer _testSuiteSynchronizer;
        /// <summary>
        /// Unlike the other fields this one is protected. Here it only computes the hash that is
        /// shown in the trace.
        /// </summary>
        protected readonly ITestCaseSyncHashCalculator TestCaseSyncHashCalculator;
        private readonly PullSynchronizer _synchronizer;
        private readonly RemoteTestCaseParser _remoteTestCaseParser;

        public CreateScenariosFromTestCasesTask(
            StaticTestSuiteSynchronizer testSuiteSynchronizer,
            SyncSettings settings,
            BelroDorTracer tracer,
            ITestCaseSyncHashCalculator testCaseSyncHashCalculator,
            PullSynchronizer synchronizer,
            RemoteTestCaseParser remoteTestCaseParser)
        {
            _testSuiteSynchronizer = testSuiteSynchronizer;
            _settings = settings;
            _tracer = tracer;
            TestCaseSyncHashCalculator = testCaseSyncHashCalculator;
            _synchronizer = synchronizer;
            _remoteTestCaseParser = remoteTestCaseParser;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            if (!TfsLoadTestSuiteScopeTask.ShouldSynchronizeTestSuites(context) || !_settings.EnableCreatingScenariosForNewTestCases)
                return TaskResult.Skipped;

            try
            {
                context.Tracer.TraceTaskStartMessage(this, $"Creating scenarios from new test cases in test suite #{_testSuiteSynchronizer.Id}...");

                // The count in the success message equals the number of feature files written, one
                // per remaining test case.
                TestCaseSynchronizer[] remainingTestCases = _testSuiteSynchronizer.GetRemainingTestCases();
                if (remainingTestCases.Any())
                {
                    ProcessRemainingTestCases(remainingTestCases, context);
                    context.Tracer.TraceTaskDoneMessage(this, $"{remainingTestCases.Length} Scenarios created.", TraceHighlight.Success);
                }
                else
                {
                    context.Tracer.TraceTaskDoneMessage(this, "No new Test Cases found.", TraceHighlight.Minor);
                }

                return TaskResult.Completed;
            }
            catch (Exception ex) when (EventTracker.IsNormalError(ex))
            {
                context.Tracer.TraceTaskDoneMessage(this, $"Failed", TraceHighlight.Error, ex);
                return TaskResult.FailedAndContinue;
            }
        }

        private void ProcessRemainingTestCases(TestCaseSynchronizer[] remainingTestCases, SynchronizationContext context)
        {
            // One dialect, taken from the default feature language, feeds both the keyword parser
            // and the content writer. That way the keywords that are read and the keywords that
            // are written match.
            GherkinDialect gherkinDialect = new SpecFlowGherkinDialectProvider(context.Settings.DefaultFeatureLanguage.Name).DefaultDialect;
            var parser = new GherkinKeywordParser(gherkinDialect);

            // This stays empty, so every file lands in the project root. For example, test case
            // 123 becomes "123.feature".
            var targetFolderRelative = "";
            var addedFiles = new List<AddedItem>();
            foreach (TestCaseSynchronizer remainingTestCase in remainingTestCases)
            {
                var addedItem = new AddedItem();

                WriteLine($"Not synchronized test case: #{remainingTestCase.Id}, creating feature file {remainingTestCase.Id}.feature");
                TestCaseSourceData remoteScenario = _remoteTestCaseParser.ParseSourceData(remainingTestCase.TestCase, parser);

                // The hash is only printed next to the content; nothing here stores it.
                TestCaseHash remoteHash = TestCaseSyncHashCalculator.CalculateForRemote(remoteScenario);

                string content = _synchronizer.GetFeatureFileContent(gherkinDialect, remainingTestCase, remoteScenario, _settings.AddDescriptionForNewFeatureFiles);

                WriteLine();
                WriteLine($"***** REMOTE: (hash: {remoteHash})");
                WriteLine(content);
                WriteLine("*****");

                addedItem.SourceFile = new GenericSourceFile(Path.Combine(targetFolderRelative, remainingTestCase.Id + ".feature"), "Gherkin");
                // File.WriteAllText overwrites any existing file with the same name.
                File.WriteAllText(context.BddProject.GetFullPath(addedItem.SourceFile), content);
                addedFiles.Add(addedItem);

                // isNewFile true makes the generation check use an existing container file of the
                // project instead of this file.
                GenerateFeatureFileTask.GenerateFeatureFileIfNeeded(context, addedItem.SourceFile, this, isNewFile: true);
            }

            // Project entries are added only after all files are written, with one save. If an
            // exception stops the loop, the files already written stay on disk without project
            // entries.
            if (context.BddProject is DotNetBddProject dotNetBddProject)
            {
                AddFilesToProject(dotNetBddProject.ProjectFilePath, addedFiles);
            }
        }

        private void WriteLine(string message = "")
        {
            _tracer.TraceTaskMessage(this, message);
        }

        private void AddFilesToProject(string projectFilePath, List<AddedItem> addedFiles)
        {
            var projectChanger = new ProjectChanger(projectFilePath);
            foreach (AddedItem addedFile in addedFiles)
            {
                // Each file is added with item type "None", SpecFlowSingleFileGenerator and ".cs"
                // as the arguments passed to ProjectChanger.
                projectChanger.AddFile(addedFile.SourceFile.ProjectRelativePath, "None", "SpecFlowSingleFileGenerator", ".cs");
            }
            projectChanger.Save();
        }

        /// <summary>
        /// One instance is made per written feature file and collected for the project update.
        /// </summary>
        private class AddedItem
        {
            public ISourceFile SourceFile { get; set; }
        }
    }
}

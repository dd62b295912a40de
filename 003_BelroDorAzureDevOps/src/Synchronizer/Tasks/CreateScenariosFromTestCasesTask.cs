/*
 * Turns the test cases the suite synchronizer reports as remaining into new feature files. Perform
 * skips unless test suites are synchronized and scenario creation is enabled; otherwise it writes
 * one <id>.feature file per test case, generates code-behind for each when a generator is needed,
 * and finally adds all new files to the project file in a single save. Errors that EventTracker
 * classes as normal are traced and return FailedAndContinue so the rest of the run goes on.
 */
using Gherkin;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(level: 2, OnDemandResolved = true)]
    public class CreateScenariosFromTestCasesTask : BelroDorTaskBase
    {
        private readonly SyncSettings _settings;
        private readonly BelroDorTracer _tracer;
        private readonly StaticTestSuiteSynchronizer _testSuiteSynchronizer;

        /// <summary>
        /// Dependencies are injected; output goes through both the injected _tracer (per-file
        /// lines) and context.Tracer (start and done messages).
        /// </summary>
        public CreateScenariosFromTestCasesTask(StaticTestSuiteSynchronizer testSuiteSynchronizer, SyncSettings settings, BelroDorTracer tracer)
        {
            _testSuiteSynchronizer = testSuiteSynchronizer;
            _settings = settings;
            _tracer = tracer;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            // Both conditions must hold; a skip returns Skipped without any trace output.
            if (!TfsLoadTestSuiteScopeTask.ShouldSynchronizeTestSuites(context) ||
                !_settings.EnableCreatingScenariosForNewTestCases)
                return TaskResult.Skipped;

            try
            {
                context.Tracer.TraceTaskStartMessage(this, $"Creating scenarios from new test cases in test suite #{_testSuiteSynchronizer.Id}...", TraceHighlight.Normal);
                ProcessRemainingTestCases(_testSuiteSynchronizer.GetRemainingTestCases(), context);

                context.Tracer.TraceTaskDoneMessage(this, "Scenarios created.", TraceHighlight.Success);
                return TaskResult.Completed;
            }
            catch (Exception ex)
            when (EventTracker.IsNormalError(ex))
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed", TraceHighlight.Error, ex);
                return TaskResult.FailedAndContinue;
            }
        }

        /// <summary>
        /// Collects the input of each written file so the project file is updated once after the
        /// loop.
        /// </summary>
        private class AddedItem
        {
            public IFeatureFileInput FeatureFileInput { get; set; }
        }

        private void ProcessRemainingTestCases(ITestCaseSynchronizer[] remainingTestCases, SynchronizationContext context)
        {
            // The dialect's first Feature keyword heads each new file, and the keyword parser
            // reads test case steps in that same dialect.
            GherkinDialect gherkinDialect = context.GherkinParser.DialectProvider.DefaultDialect;
            var keywordParser = new KeywordParser(gherkinDialect);
            // Empty, so Path.Combine yields a bare project-relative name, e.g. "123.feature" for
            // test case 123.
            string outputFolder = "";
            var addedFiles = new List<AddedItem>();

            foreach (ITestCaseSynchronizer testCaseSynchronizer in remainingTestCases)
            {
                var addedFile = new AddedItem();
                WriteLine(string.Format("Not synchronized test case: #{0}, creating feature file {0}.feature", testCaseSynchronizer.Id));
                TestCaseSourceData remoteTestCaseSource = testCaseSynchronizer.ParseSourceData(keywordParser);
                string featureFileContent = GetFeatureFileContent(gherkinDialect, testCaseSynchronizer, remoteTestCaseSource, _settings.AddDescriptionForNewFeatureFiles);
                WriteLine();
                // The hash is only traced; it is not written into the file.
                WriteLine($"***** REMOTE: (hash: {remoteTestCaseSource.CalculateHash(_settings)})");
                WriteLine(featureFileContent);
                WriteLine("*****");

                addedFile.FeatureFileInput = new GenericFeatureFileInput(Path.Combine(outputFolder, testCaseSynchronizer.Id + ".feature"), "Gherkin");
                // File.WriteAllText replaces any existing file of the same name.
                File.WriteAllText(context.BddProject.GetFullPath(addedFile.FeatureFileInput), featureFileContent);

                addedFiles.Add(addedFile);

                // Code-behind is generated right after each file is written, using the generator
                // CreateFeatureFileGeneratorTask put on the context; once detected, the generator
                // folder is kept in settings for later iterations.
                if (CreateFeatureFileGeneratorTask.IsGeneratorNeeded(context))
                {
                    CreateFeatureFileGeneratorTask.EnsureSpecFlowGeneratorFolder(context, this);
                    context.FeatureFileGenerator.GenerateFeatureFile(addedFile.FeatureFileInput);
                }
            }

            // Runs even with no remaining test cases; then the project file is opened and saved
            // with nothing added.
            AddFilesToProject(_settings.ProjectFilePath, addedFiles);
        }

        private void WriteLine(string message = "")
        {
            _tracer.TraceTaskMessage(this, message, TraceHighlight.Normal);
        }

        private string GetFeatureFileContent(GherkinDialect gherkinDialect, ITestCaseSynchronizer testCaseSynchronizer, TestCaseSourceData remoteTestCaseSource, bool addDescription)
        {
            var fileContent = new StringBuilder();
            fileContent.Append(gherkinDialect.FeatureKeywords.First());
            fileContent.Append(": ");
            fileContent.AppendLine(testCaseSynchronizer.Id.ToString());
            if (addDescription)
            {
                fileContent.AppendLine($"  synchronized from Azure DevOps test case {testCaseSynchronizer.Id} at {DateTime.Now}.");
            }
            fileContent.AppendLine();
            fileContent.AppendLine($"@{_settings.TestCaseTagPrefix}:{testCaseSynchronizer.Id}");
            fileContent.Append(remoteTestCaseSource.GetTransformedScenarioText(_settings.TagTransformation, true));
            return fileContent.ToString();
        }

        /// <summary>
        /// Registers each file as a None item with the SpecFlowSingleFileGenerator custom tool and
        /// a .cs extension, then saves once.
        /// </summary>
        private void AddFilesToProject(string projectFilePath, List<AddedItem> addedFiles)
        {
            var pc = new ProjectChanger(projectFilePath);
            foreach (AddedItem item in addedFiles)
            {
                pc.AddFile(item.FeatureFileInput.ProjectRelativePath, "None", "SpecFlowSingleFileGenerator", ".cs");
            }

            pc.Save();
        }
    }
}

/*
 * Turns the remaining test cases passed in into new feature files and registers them in the
 * project file. ProcessRemainingTestCases builds a keyword parser from the default Gherkin dialect
 * and parses each test case's source data with it. GetFeatureFileContent turns that data into
 * feature text, which is written to "<id>.feature"; an Excel examples workbook is saved next to it
 * when the project uses SpecFlow+ Excel and the case has parameters. The project synchronizer then
 * synchronizes each new file. All files written in the loop are added to the project file in one
 * pass at the end. Initialize must run first, because every step reads the stored project
 * synchronizer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Gherkin;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.MTM.Synchronizer.Excel;
using TechTalk.SpecFlow.Generator.Interfaces;

namespace BelroDor.MTM.Synchronizer
{
    public class CreateSceanriosFromRemainingTestCasesSinchronization : ITestSuiteRemainingTestCasesSinchronization
    {
        /// <summary>
        /// Records what one test case produced so AddFilesToProject can register it later;
        /// ExcelExamplesFileRelativePath stays null when no workbook was written.
        /// </summary>
        class AddedItem
        {
            public FeatureFileInput FeatureFileInput { get; set; }
            public string ExcelExamplesFileRelativePath { get; set; }
        }

        /// <summary>
        /// Set by Initialize and null until then, so ProcessRemainingTestCases and WriteLine throw
        /// a NullReferenceException if called before it.
        /// </summary>
        private IProjectSynchronizer projectSynchronizer;

        /// <summary>
        /// When true, each generated feature gets a one-line description with the test case id and
        /// the local time of generation.
        /// </summary>
        public bool AddDescription { get; set; } = true;

        public bool CanMakeTestSuiteDirty
        {
            get { return true; }
        }

        public void Initialize(IProjectSynchronizer currentProjectSynchronizer)
        {
            projectSynchronizer = currentProjectSynchronizer;
        }

        public void ProcessRemainingTestCases(IStaticTestSuiteSynchronizer testSuiteSynchronizer, ITestCaseSynchronizer[] remainingTestCases, SyncSettings syncSettings)
        {
            var gherkinDialect = projectSynchronizer.GherkinParser.DialectProvider.DefaultDialect;
            IKeywordParser keywordParser = new KeywordParser(gherkinDialect);

            // This one flag decides both how the scenario text is rendered and whether a separate
            // .xlsx workbook is written.
            bool generateExcelExamples = projectSynchronizer.BddProject.UsesSpecFlowPlusExcel;

            // Path.Combine with an empty first part returns the file name unchanged, so each
            // feature path is just "<id>.feature".
            const string relativeGeneratedPath = "";

            List<AddedItem> processedItems = new List<AddedItem>();

            foreach (var testCase in remainingTestCases)
            {
                var addedItem = new AddedItem();

                WriteLine($"Not synchronized test case: #{testCase.Id}, creating feature file {testCase.Id}.feature");

                var remoteTestCaseSource = testCase.ParseSourceData(keywordParser);

                var fileContent = GetFeatureFileContent(gherkinDialect, testCase, remoteTestCaseSource, generateExcelExamples);

                WriteLine();
                WriteLine($"***** REMOTE: (hash: {remoteTestCaseSource.CalculateHash()})");
                WriteLine(fileContent);
                WriteLine("*****");

                // Example: test case 1234 becomes "1234.feature", which the project resolves to a
                // full path; File.WriteAllText overwrites any file already there.
                addedItem.FeatureFileInput = new FeatureFileInput(Path.Combine(relativeGeneratedPath, $"{testCase.Id}.feature"));
                var fullFeatureFilePath = projectSynchronizer.BddProject.GetFullPath(addedItem.FeatureFileInput);
                File.WriteAllText(fullFeatureFilePath, fileContent);
                // The item is added to the list before the Excel step, and the list holds a
                // reference to it, so a workbook path set below is still seen by
                // AddFilesToProject.
                processedItems.Add(addedItem);

                // Same condition as in GetFeatureFileContent, so the feature only carries an
                // @source tag when the workbook is actually saved here.
                if (generateExcelExamples && remoteTestCaseSource.ParamValues.Any())
                {
                    addedItem.ExcelExamplesFileRelativePath = GetExcelExamplesFileRelativePath(testCase);
                    ExcelExamplesFeatureFileUpdater.SaveExtenalExamples(addedItem.ExcelExamplesFileRelativePath,
                        remoteTestCaseSource.ScenarioName,
                        fullFeatureFilePath,
                        remoteTestCaseSource.ParamValues);
                }

                // Runs only after the feature file and any workbook have been written, with
                // forceGeneration set.
                projectSynchronizer.SynchronizeFeatureFile(addedItem.FeatureFileInput, forceGeneration: true);
            }

            // The project file is edited once, after the loop; if a write inside the loop throws,
            // no project entries are added, even for files already written.
            AddFilesToProject(projectSynchronizer.Settings.ProjectFilePath, processedItems);
        }

        /// <summary>
        /// Called with no argument it passes null to the output writer, which is how the blank
        /// separator lines are written.
        /// </summary>
        private void WriteLine(string text = null)
        {
            projectSynchronizer.Settings.OutputWriter.WriteLine(text);
        }

        private string GetFeatureFileContent(GherkinDialect gherkinDialect, ITestCaseSynchronizer testCaseSynchronizer, TestCaseSourceData remoteTestCaseSource, bool generateExcelExamples)
        {
            var sb = new StringBuilder();

            sb.AppendLine(Utils.GetTfsTagName(projectSynchronizer.Settings.TfsProjectUrl));
            sb.Append(gherkinDialect.FeatureKeywords.First());
            sb.Append(": ");
            sb.AppendLine(testCaseSynchronizer.Id.ToString());
            if (AddDescription)
            {
                sb.AppendLine($"  synchronized from TFS/MTM test case {testCaseSynchronizer.Id} at {DateTime.Now}.");
            }
            sb.AppendLine();
            sb.AppendLine($"@{projectSynchronizer.Settings.TestCaseTagPrefix}{testCaseSynchronizer.Id}");
            // The first flag is !generateExcelExamples, so the scenario text is requested
            // differently when Excel examples are in use.
            sb.Append(remoteTestCaseSource.GetScenarioText(!generateExcelExamples, false));

            // Adds an Examples block with only a header row, using the keys of the first parameter
            // row as column names. For example, keys user and pwd under id 42 give
            // "@source:42.xlsx" and "  | user | pwd |".
            if (generateExcelExamples && remoteTestCaseSource.ParamValues.Any())
            {
                sb.AppendLine($"@source:{GetExcelExamplesFileRelativePath(testCaseSynchronizer)}");
                sb.AppendLine(gherkinDialect.ExamplesKeywords.First() + ":");
                sb.Append("  ");
                sb.Append("| ");
                sb.Append(string.Join(" | ", remoteTestCaseSource.ParamValues[0].Keys));
                sb.AppendLine(" |");
            }

            return sb.ToString();
        }

        private static string GetExcelExamplesFileRelativePath(ITestCaseSynchronizer testCaseSynchronizer)
        {
            return testCaseSynchronizer.Id + ".xlsx";
        }

        /// <summary>
        /// Each feature is added as a None item with SpecFlowSingleFileGenerator, which also adds
        /// its ".cs" Compile entry; workbooks are added as plain None items.
        /// </summary>
        private void AddFilesToProject(string projectFilePath, List<AddedItem> addedFiles)
        {
            var projectChanger = new ProjectChanger(projectFilePath);
            foreach (var item in addedFiles)
            {
                projectChanger.AddFile(item.FeatureFileInput.ProjectRelativePath, "None", "SpecFlowSingleFileGenerator", ".cs");
                if (item.ExcelExamplesFileRelativePath != null)
                {
                    projectChanger.AddFile(item.ExcelExamplesFileRelativePath, "None");
                }
            }
            projectChanger.Save();
        }
    }
}

/*
 * Sets up a project referencing SpecFlow.Plus.Excel, an outline whose Examples block is tagged
 * @source:Sum.xlsx with only a header, and a workbook sheet named after the outline. After a push
 * it edits the test case's local data source on the server and synchronizes back. It then checks
 * that the new value lands in the workbook and that the feature file keeps its header-only
 * Examples.
 */
using System;
using System.IO;
using ClosedXML.Excel;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Xunit;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Excel examples: a SpecFlow+ Excel project's outline takes its examples from a workbook
    /// (@source:); a push reads its rows, and back sync (behind the licence check) writes
    /// the rows changed on the server back into the workbook.
    /// </summary>
    public class ExcelExamplesJobTests
    {
        [Fact]
        public void Rows_changed_on_the_server_are_written_to_the_workbook()
        {
            using var run = new ProgramRun();
            File.WriteAllText(run.ProjectFile, @"<Project xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <ItemGroup>
    <None Include=""Features\Sum.feature"" />
    <PackageReference Include=""SpecFlow.Plus.Excel"" Version=""3.9.0"" />
  </ItemGroup>
</Project>");
            // The @source tag has no sheet part, so the sheet named after the outline, "Add many",
            // supplies the rows.
            run.WriteFeature("Sum.feature", "Feature: Sum\n\nScenario Outline: Add many\n\tThen <a> and <b> make <sum>\n\n@source:Sum.xlsx\nExamples:\n\t| a | b | sum |\n");
            var workbookPath = Path.Combine(run.Folder, "Features", "Sum.xlsx");
            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.Worksheets.Add("Add many");
                // Row 1 holds the column names, and rows 2 and 3 are the two examples, hence "2
                // scenarios" below. Cell(3, 3) is the second example's sum, 5.
                sheet.Cell(1, 1).InsertData(new[] { new object[] { "a", "b", "sum" }, new object[] { 1, 2, 3 }, new object[] { 2, 3, 5 } });
                workbook.SaveAs(workbookPath);
            }

            Assert.Equal(0, run.Run("--tfsUrl", ProgramRun.ProjectUrl, "--user", "me", "--password", "pw", "--disableStats"));
            Assert.Contains("1 scenario definitions (2 scenarios) synchronized.", run.Output);

            var id = BehindLicenceCheck.TestCaseId(run, "Sum.feature");
            // A separate client with other credentials reads the test case directly from the
            // server.
            var client = new WorkItemTrackingHttpClient(new Uri(ProgramRun.ProjectUrl), new VssBasicCredential("other", "pw"));
            var data = (string)client.GetWorkItemAsync(id).Result.Fields["Microsoft.VSTS.TCM.LocalDataSource"];
            // The data source holds one element per column; replacing "<sum>5</sum>" turns the
            // second row's sum into 6.
            BehindLicenceCheck.ChangeOnServer(id, "Microsoft.VSTS.TCM.LocalDataSource", data.Replace("<sum>5</sum>", "<sum>6</sum>"));

            Assert.Contains("Re-synchronizing scenario 'Add many'...", BehindLicenceCheck.Synchronize(run));
            using (var workbook = new XLWorkbook(workbookPath))
                Assert.Equal("6", workbook.Worksheet("Add many").Cell(3, 3).GetString());
            // The rows go back to the workbook only; the Examples block in the feature file still
            // holds just its header.
            Assert.EndsWith("Examples:\n\t| a | b | sum |\n", run.ReadFeature("Sum.feature"));
        }
    }
}

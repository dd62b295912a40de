/*
 * Seeds a test plan whose root suite 2 starts empty, and pushes the project into that suite. It
 * then creates a Test Case work item with one formatted step on the server and adds it to suite 2.
 * Next, Synchronize runs through BehindLicenceCheck, with the suite and a setting for the suite's
 * remaining test cases. The test expects a new feature file named after the test case id, its
 * .feature.cs file, and an Include of that file in the project file.
 */
using System;
using System.IO;
using BelroDor.MTM.Synchronizer;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Xunit;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// New test cases (-n with -b and --testSuite): a test case added to the suite on the server becomes a
    /// new feature file of the project. Behind the back sync licence check.
    /// </summary>
    public class NewTestCasesJobTests
    {
        [Fact]
        public void A_test_case_added_to_the_suite_becomes_a_feature_file_of_the_project()
        {
            using var run = new ProgramRun();
            // The store holds project Calc with plan 1 and root suite 2, which contains no test
            // cases.
            File.WriteAllText(run.StoreFile, @"{ ""projects"": { ""Calc"": {
  ""testPlans"": [ { ""id"": 1, ""name"": ""Calc plan"", ""rootSuiteId"": 2 } ],
  ""testSuites"": [ { ""id"": 2, ""name"": ""Calc plan"", ""planId"": 1, ""testCaseIds"": [] } ] } } }");
            // The first run fills suite 2 with the project's own scenarios, so that afterwards the
            // only test case no scenario holds is the one added below.
            Assert.Equal(0, run.Run("--tfsUrl", ProgramRun.ProjectUrl, "--user", "me", "--password", "pw", "--disableStats", "--testSuite", "#2"));

            var credentials = new VssBasicCredential("other", "pw");
            // This work item is made with the HTTP clients directly, outside the program, as a
            // change made by hand on the server would be.
            var testCase = new WorkItemTrackingHttpClient(new Uri(ProgramRun.ProjectUrl), credentials).CreateWorkItemAsync(new JsonPatchDocument
            {
                new JsonPatchOperation { Operation = Operation.Add, Path = "/fields/System.Title", Value = "Multiply two numbers" },
                new JsonPatchOperation { Operation = Operation.Add, Path = "/fields/Microsoft.VSTS.TCM.Steps", Value =
                    "<steps id=\"0\" last=\"2\"><step id=\"2\" type=\"ActionStep\"><parameterizedString isformatted=\"true\">&lt;b&gt;When &lt;/b&gt;I multiply 3 by 4</parameterizedString><parameterizedString isformatted=\"true\"></parameterizedString><description></description></step></steps>" },
            }, "Calc", "Test Case").Result;
            // The arguments are project, plan 1, suite 2 and the new id as a string.
            new TestManagementHttpClient(new Uri(ProgramRun.ProjectUrl), credentials).AddTestCasesToSuiteAsync("Calc", 1, 2, testCase.Id.ToString()).Wait();

            BehindLicenceCheck.Synchronize(run, s =>
            {
                s.TestSuite = "#2";
                // The test expects this setting to turn the suite's test case that has no scenario
                // into a feature file.
                s.TestSuiteRemainingTestCasesSinchronization = new CreateSceanriosFromRemainingTestCasesSinchronization();
            });

            // The new feature file lands in the project folder itself, not in Features.
            var feature = File.ReadAllText(Path.Combine(run.Folder, testCase.Id + ".feature"));
            Assert.Contains("@tc:" + testCase.Id, feature);
            Assert.Contains(": Multiply two numbers", feature);
            // The stored step HTML, with its bold When, comes back as a plain Gherkin step.
            Assert.Contains("When I multiply 3 by 4", feature);
            Assert.True(File.Exists(Path.Combine(run.Folder, testCase.Id + ".feature.cs")));
            Assert.Contains($"Include=\"{testCase.Id}.feature\"", File.ReadAllText(run.ProjectFile));
        }
    }
}

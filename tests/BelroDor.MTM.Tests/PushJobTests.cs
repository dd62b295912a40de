using System;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Xunit;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Push: a changed scenario updates its test case, an unchanged one is left alone, and
    /// --force updates anyway.
    /// </summary>
    public class PushJobTests
    {
        /// <summary>The push command line, with more options after it.</summary>
        internal static string[] Push(params string[] more) =>
            new[] { "--tfsUrl", ProgramRun.ProjectUrl, "--user", "me", "--password", "pw", "--disableStats" }.Concat(more).ToArray();

        /// <summary>A field of the test case as the stand-in server holds it now, or null.</summary>
        internal static string Field(int id, string name) =>
            TestCase(id).Fields.TryGetValue(name, out var value) ? value?.ToString() : null;

        internal static WorkItem TestCase(int id) =>
            new WorkItemTrackingHttpClient(new Uri(ProgramRun.ProjectUrl), new VssBasicCredential("me", "pw")).GetWorkItemAsync(id).Result;

        [Fact]
        public void A_changed_scenario_updates_its_test_case_and_an_unchanged_one_is_left_alone()
        {
            using var run = new ProgramRun();
            Assert.Equal(0, run.Run(Push()));
            run.WriteFeature("Add.feature", run.ReadFeature("Add.feature")
                .Replace("Scenario: Add two numbers", "Scenario: Add two big numbers").Replace("When I press add", "When I press plus")
                .Replace("@smoke", "@smoke @fast").Replace("| 2 | 3 | 5   |", "| 2 | 3 | 5   |\n\t| 4 | 4 | 8   |"));

            Assert.Equal(0, run.Run(Push()));

            Assert.Equal("Scenario: Add two big numbers", Field(1, "System.Title"));
            Assert.Equal("smoke;fast", Field(1, "System.Tags"));
            Assert.Contains("&lt;b&gt;When &lt;/b&gt;I press plus", Field(1, "Microsoft.VSTS.TCM.Steps"));
            Assert.Contains("<a>4</a>", Field(2, "Microsoft.VSTS.TCM.LocalDataSource"));
            Assert.Contains("test case #3 is up-to-date with scenario Divide two numbers", run.Output);
            Assert.Equal(1, TestCase(3).Rev);
        }

        [Fact]
        public void Force_updates_a_test_case_whose_scenario_did_not_change()
        {
            using var run = new ProgramRun();
            // A data table stored as text reads back as a doc string, not as the scenario's table.
            Assert.Equal(0, run.Run(Push("--syncDataTableAsText")));

            Assert.Equal(0, run.Run(Push()));
            Assert.Contains("test case #3 is up-to-date with scenario Divide two numbers", run.Output);

            Assert.Equal(0, run.Run(Push("--force")));
            Assert.Contains("test case #3 updated from scenario Divide two numbers", run.Output);
            Assert.Contains("&lt;table", Field(3, "Microsoft.VSTS.TCM.Steps"));
        }
    }
}

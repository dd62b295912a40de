/*
 * Reads the work item store file directly to inspect relations and fields after the program has
 * run. The first test seeds work item 77 for the Divide scenario's @wi:77 tag and turns that tag
 * into a link. The second test shows that a branch tag prefix sends a changed scenario to a new
 * test case.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;
using static BelroDor.MTM.Tests.PushJobTests;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Work item links from tags (--wiLinksFromTags) and branch test cases (--branchTagPrefix).
    /// </summary>
    public class LinkJobTests
    {
        /// <summary>The current revision of a work item, as the stand-in's store file holds it.</summary>
        internal static JsonNode Revision(ProgramRun run, string id) =>
            JsonNode.Parse(File.ReadAllText(run.StoreFile))["workItems"].AsArray().Single(w => w["id"].ToString() == id)["revisions"].AsArray().Last();

        [Fact]
        public void A_work_item_tag_becomes_a_link_of_the_given_type()
        {
            using var run = new ProgramRun();
            // Seeds work item 77 so that the @wi:77 tag on the Divide scenario has a target to
            // link to.
            File.WriteAllText(run.StoreFile, @"{ ""workItems"": [ { ""id"": 77, ""revisions"": [ { ""fields"": { ""System.Title"": ""Req"", ""System.WorkItemType"": ""Requirement"" } } ] } ] }");

            // The value names the tag prefix and a link type; with Child the stored relation is
            // Hierarchy-Forward.
            Assert.Equal(0, run.Run(Push("--wiLinksFromTags", "wi/Child")));

            // The test case id is read from the @tc tag that the run wrote into the feature file.
            var id = Regex.Match(run.ReadFeature("Divide.feature"), @"@tc:(\d+)").Groups[1].Value;
            var testCase = Revision(run, id);
            var relation = Assert.Single(testCase["relations"].AsArray());
            Assert.Equal("System.LinkTypes.Hierarchy-Forward", (string)relation["rel"]);
            Assert.EndsWith("/77", (string)relation["url"]);
            // The wi tag becomes the link, so it is not stored as a tag of the test case.
            Assert.Null(testCase["fields"]["System.Tags"]);

            // Another link type for the same work item replaces the relation.
            run.WriteFeature("Divide.feature", run.ReadFeature("Divide.feature").Replace("divide by 2", "divide by 5"));
            // The step change makes the scenario differ from its test case. With Related for the
            // same work item, the single relation is replaced rather than joined by a second one.
            Assert.Equal(0, run.Run(Push("--wiLinksFromTags", "wi/Related")));
            relation = Assert.Single(Revision(run, id)["relations"].AsArray());
            Assert.Equal("System.LinkTypes.Related", (string)relation["rel"]);
        }

        [Fact]
        public void A_changed_scenario_goes_to_a_new_branch_test_case_that_a_next_run_leaves_alone()
        {
            using var run = new ProgramRun();
            Assert.Equal(0, run.Run(Push()));
            // Takes the id of the test case whose tag stands before @smoke, which is the Add two
            // numbers scenario.
            var mainId = Regex.Match(run.ReadFeature("Add.feature"), @"@tc:(\d+)\s+@smoke").Groups[1].Value;
            run.WriteFeature("Add.feature", run.ReadFeature("Add.feature").Replace("I press add", "I press plus"));

            // With the prefix, the changed scenario gets a new test case tagged @tc.br:ID. The
            // main @tc tag stays in the file, and the main test case keeps the old step.
            Assert.Equal(0, run.Run(Push("--branchTagPrefix", "tc.br")));
            var add = run.ReadFeature("Add.feature");
            var branchId = Regex.Match(add, @"@tc\.br:(\d+)").Groups[1].Value;
            Assert.NotEqual("", branchId);
            Assert.NotEqual(mainId, branchId);
            Assert.Contains("@tc:" + mainId, add);
            Assert.Contains("I press add", (string)Revision(run, mainId)["fields"]["Microsoft.VSTS.TCM.Steps"]);

            // A third run with the file unchanged finds the branch test case up-to-date. Its tags
            // hold only smoke, not the @tc or @tc.br tags.
            Assert.Equal(0, run.Run(Push("--branchTagPrefix", "tc.br")));
            Assert.Contains($"test case #{branchId} is up-to-date", run.Output);
            Assert.Equal("smoke", (string)Revision(run, branchId)["fields"]["System.Tags"]);
        }
    }
}

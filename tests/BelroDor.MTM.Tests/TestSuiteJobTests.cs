using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;
using static BelroDor.MTM.Tests.PushJobTests;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Test suite: --testSuite by title (created under the first plan's root suite when missing) and by
    /// '#id'; afterwards the suite holds exactly the synchronized test cases.
    /// </summary>
    public class TestSuiteJobTests
    {
        [Fact]
        public void The_suite_is_created_when_missing_and_holds_exactly_the_synchronized_test_cases()
        {
            using var run = new ProgramRun();
            File.WriteAllText(run.StoreFile, @"{ ""projects"": { ""Calc"": {
                ""testPlans"": [ { ""id"": 1, ""name"": ""Calc plan"", ""rootSuiteId"": 2 } ],
                ""testSuites"": [ { ""id"": 2, ""name"": ""Calc plan"", ""planId"": 1, ""testCaseIds"": [] } ] } } }");
            JsonNode Suite(JsonNode store) => store["projects"]["Calc"]["testSuites"].AsArray().Single(s => (string)s["name"] == "Regression");

            Assert.Equal(0, run.Run(Push("--testSuite", "Regression")));
            var store = JsonNode.Parse(File.ReadAllText(run.StoreFile));
            var suite = Suite(store);
            Assert.Equal(2, (int)suite["parentId"]);
            var synchronized = suite["testCaseIds"].AsArray().Select(id => (int)id).OrderBy(id => id).ToArray();
            Assert.Equal(3, synchronized.Length);

            // A test case added to the suite on the server, which no scenario holds, is removed.
            store["workItems"].AsArray().Add(JsonNode.Parse(@"{ ""id"": 99, ""revisions"": [ { ""fields"": { ""System.Title"": ""Manual"", ""System.WorkItemType"": ""Test Case"" } } ] }"));
            suite["testCaseIds"].AsArray().Add(99);
            File.WriteAllText(run.StoreFile, store.ToJsonString());

            Assert.Equal(0, run.Run(Push("--testSuite", "#" + suite["id"])));
            Assert.Contains("Removing 1 test cases", run.Output);
            Assert.Equal(synchronized, Suite(JsonNode.Parse(File.ReadAllText(run.StoreFile)))["testCaseIds"].AsArray().Select(id => (int)id).OrderBy(id => id));
        }
    }
}

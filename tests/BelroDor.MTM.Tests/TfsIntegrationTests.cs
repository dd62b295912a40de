/*
 * Each test instance sets BELRODOR_ADO_STORE to its own temp JSON file and removes both in
 * Dispose. The test creates a test case with steps, parameters and a source hash through one
 * TfsConnector. It then reads the case back through a new connector as scenario text. Finally it
 * saves from two connectors that opened the same revision and expects the second save to be
 * refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.MTM.TfsIntegration;
using Gherkin;
using Xunit;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// 009's connector, test case manager and synchronizer against the Azure DevOps stand-in, whose
    /// store is a JSON file that each new connection reads again.
    /// </summary>
    public sealed class TfsIntegrationTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's store file apart.
        /// </summary>
        private readonly string storeFile = Path.Combine(Path.GetTempPath(), "belrodor-ado-" + Guid.NewGuid().ToString("N") + ".json");
        /// <summary>
        /// All connectors share these settings; TextWriter.Null discards what the code writes.
        /// </summary>
        private readonly SyncSettings settings = new SyncSettings
        {
            TfsCollectionUrl = new Uri("http://localhost:8080/tfs/DefaultCollection"),
            TeamProjectName = "Calc",
            IsVsts = true,
            UserName = "me",
            Password = "pw",
            OutputWriter = TextWriter.Null,
        };

        /// <summary>
        /// The variable is set before any connector exists, because each new connection reads the
        /// store again.
        /// </summary>
        public TfsIntegrationTests() => Environment.SetEnvironmentVariable("BELRODOR_ADO_STORE", storeFile);

        [Fact]
        public async Task Test_case_with_steps_and_parameters_is_read_back_by_a_new_connection_and_a_stale_update_is_refused()
        {
            int id;
            // The creating connector is disposed before the readers are made, so both readers load
            // a store that holds the saved test case.
            using (var connector = new TfsConnector(settings))
            {
                var testCase = connector.GetTestCaseManager().Create();
                testCase.Title = "Scenario Outline: Add";
                // The step titles refer to parameters as @a, @b and @sum; the last one ends in a
                // space.
                testCase.SetActions(new TestStepData { HtmlTitle = "<b>Given </b>I have @a and @b" }, new TestStepData { HtmlTitle = "<b>Then </b>the result is @sum " });
                testCase.SetParameterValues(new Dictionary<string, string> { { "a", "1" }, { "b", "2" }, { "sum", "3" } });
                testCase.SetSourceHash("0123abcd");
                testCase.Save();
                id = testCase.Id;
            }

            using var first = new TfsConnector(settings);
            using var second = new TfsConnector(settings);
            var read = first.GetTestCaseManager().Open(id);
            var source = read.ParseSourceData(new KeywordParser(new GherkinDialectProvider().GetDialect("en", null)));
            // Reading back turns @a into <a>, drops the bold markup and trailing space, and
            // indents each step by two spaces. The parameter values form an Examples table padded
            // to the widest cell.
            Assert.Equal(string.Join(Environment.NewLine, "Scenario Outline: Add", "  Given I have <a> and <b>", "  Then the result is <sum>",
                "Examples:", "  | a | b | sum |", "  | 1 | 2 | 3   |", ""), source.GetScenarioText(includeExamples: true));
            Assert.Equal("0123abcd", read.GetLastChangeInfo().SourceHash);
            // Creating and saving gives a single revision, so the work item is at revision 1.
            Assert.Equal(1, (await first.GetWorkItemTrackingHttpClient().GetWorkItemAsync(id)).Rev);

            // Both open revision 1. After read saves revision 2, saving stale from revision 1 is
            // refused, and the server keeps the first title.
            var stale = second.GetTestCaseManager().Open(id);
            read.Title = "Scenario Outline: Add two";
            read.Save();
            stale.Title = "Scenario Outline: Add three";
            Assert.Throws<TestCaseAlreadyUpdatedOnServerException>(() => stale.Save());
            Assert.Equal("Scenario Outline: Add two", second.GetTestCaseManager().Open(id).Title);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BELRODOR_ADO_STORE", null);
            File.Delete(storeFile);
        }
    }
}

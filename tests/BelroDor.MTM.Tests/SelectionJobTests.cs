/*
 * Each test pushes ProgramRun's project with selection options and reads the AutomationStatus
 * field of each created test case back. An unset field reads as null.
 */
using Xunit;
using static BelroDor.MTM.Tests.PushJobTests;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Selection: --tags limits the scenarios, --skipAutomation (tag list, expression or ALL)
    /// leaves the automation fields unset.
    /// </summary>
    public class SelectionJobTests
    {
        private const string AutomationStatus = "Microsoft.VSTS.TCM.AutomationStatus";

        [Fact]
        public void Tags_limit_the_scenarios_and_skipAutomation_leaves_the_tagged_ones_unautomated()
        {
            using var run = new ProgramRun();
            // Not @smoke skips Add two numbers, so Add many becomes test case 1 and Divide test
            // case 2. The comma list matches Divide through its @wi:77 tag.
            Assert.Equal(0, run.Run(Push("--tags", "not @smoke", "--skipAutomation", "@manual,@wi:77")));

            Assert.Contains("Skipping scenario 'Add two numbers' because of tag filter...", run.Output);
            Assert.DoesNotMatch(@"@tc:\d+\s+@smoke", run.ReadFeature("Add.feature"));
            Assert.Equal("Scenario Outline: Add many", Field(1, "System.Title"));
            Assert.Equal("Automated", Field(1, AutomationStatus));
            Assert.Equal("Scenario: Divide two numbers", Field(2, "System.Title"));
            Assert.Null(Field(2, AutomationStatus));
        }

        [Fact]
        public void SkipAutomation_ALL_leaves_every_test_case_unautomated()
        {
            using var run = new ProgramRun();
            // The value all is given in lower case and still skips automation for every scenario.
            Assert.Equal(0, run.Run(Push("--skipAutomation", "all")));

            Assert.Contains("3 scenario definitions (4 scenarios) synchronized.", run.Output);
            // Ids 1 to 3 are the three test cases a full push creates in a fresh store.
            for (var id = 1; id <= 3; id++)
                Assert.Null(Field(id, AutomationStatus));
        }
    }
}

/*
 * Runs one push with every formatting and create-field option at once, then reads test cases 1 and
 * 3 back through the work item client. Those are the Add two numbers and Divide scenarios of
 * ProgramRun's project, created in that order in a fresh store.
 */
using Xunit;
using static BelroDor.MTM.Tests.PushJobTests;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Step formatting and the fields set on change or create: each option shows in the
    /// stored test case.
    /// </summary>
    public class FormattingJobTests
    {
        [Fact]
        public void Formatting_options_show_in_the_stored_test_cases()
        {
            using var run = new ProgramRun();
            Assert.Equal(0, run.Run(Push("--useExpectedResult", "--syncDataTableAsText", "--doNotPrefixBackgroundSteps",
                "--modifiedState", "Design", "--areaPathForCreate", "Team A", "--iterationPathForCreate", @"Calc\Sprint 1")));

            var addSteps = Field(1, "Microsoft.VSTS.TCM.Steps");
            Assert.Contains("<parameterizedString isformatted=\"true\">&lt;b&gt;Given &lt;/b&gt;a calculator<", addSteps);
            Assert.Contains("I press add</parameterizedString><parameterizedString isformatted=\"true\">&lt;b&gt;Then &lt;/b&gt;the result should be 120", addSteps);
            // With --syncDataTableAsText, the Divide step's data table is stored as preformatted
            // text rather than as a table.
            Assert.Contains("&lt;pre&gt;| result |", Field(3, "Microsoft.VSTS.TCM.Steps"));
            Assert.Equal("Design", Field(1, "System.State"));
            // The area path is given without the project name and comes back under it, while the
            // iteration path given in full is stored unchanged.
            Assert.Equal(@"Calc\Team A", Field(1, "System.AreaPath"));
            Assert.Equal(@"Calc\Sprint 1", Field(1, "System.IterationPath"));
        }
    }
}

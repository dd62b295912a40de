using Xunit;
using static BelroDor.MTM.Tests.PushJobTests;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Harmless mistakes that the program checks for: its message and the exit code of an expected error.
    /// </summary>
    public class OptionErrorTests
    {
        [Theory]
        [InlineData("The --backSyncNewTestCases option can only be used if both --backSync and --testSuite are specified.", "-n", "--testSuite", "S")]
        [InlineData("The --syncDataTableAsText option cannot be used together with --backSync currently.", "--syncDataTableAsText", "-b")]
        [InlineData("Test suite with id #4711 not found.", "--testSuite", "#4711")]
        public void A_mistake_the_code_checks_for_stops_the_run_with_its_message(string message, params string[] options)
        {
            using var run = new ProgramRun();
            Assert.Equal(100, run.Run(Push(options)));
            Assert.Contains("ERROR: " + message, run.Output);
            Assert.DoesNotContain("@tc:", run.ReadFeature("Add.feature"));
        }
    }
}

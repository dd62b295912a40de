/*
 * Pushes once, then changes a step and adds an unlinked scenario locally, and runs with -s. It
 * checks that the test case steps were updated, that the new scenario is reported as not linked,
 * and that every local file except the store file keeps its path and write time.
 */
using System.IO;
using System.Linq;
using Xunit;
using static BelroDor.MTM.Tests.PushJobTests;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Build server mode (-s): test cases are updated, but no local file changes.
    /// </summary>
    public class BuildServerJobTests
    {
        [Fact]
        public void Build_server_mode_updates_test_cases_and_changes_no_local_file()
        {
            using var run = new ProgramRun();
            Assert.Equal(0, run.Run(Push()));
            run.WriteFeature("Add.feature", run.ReadFeature("Add.feature").Replace("When I press add", "When I press plus"));
            run.WriteFeature("Divide.feature", run.ReadFeature("Divide.feature") + "\nScenario: Divide by zero\n\tWhen I divide by 0\n");
            // Snapshot of each file's path and UTC write ticks, sorted; the store file is left out
            // of the comparison.
            string LocalFiles() => string.Join("\n", Directory.GetFiles(run.Folder, "*", SearchOption.AllDirectories).Where(f => f != run.StoreFile).OrderBy(f => f)
                .Select(f => f + " " + File.GetLastWriteTimeUtc(f).Ticks));
            var before = LocalFiles();

            Assert.Equal(0, run.Run(Push("-s")));

            // Field comes from PushJobTests through the static using.
            Assert.Contains("I press plus", Field(1, "Microsoft.VSTS.TCM.Steps"));
            Assert.Contains("'Scenario: Divide by zero' is not linked yet, but '--buildServerMode' was specified", run.Output);
            Assert.Equal(before, LocalFiles());
        }
    }
}

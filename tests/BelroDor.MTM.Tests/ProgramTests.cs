/*
 * Runs the program with ordinary command lines against a fresh ProgramRun and checks its exit
 * code, output and the feature files it rewrote.
 */
using System.IO;
using Xunit;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// The program's start, run the way a user runs it, against the Azure DevOps stand-in.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void Help_lists_the_options_and_a_missing_tfsUrl_is_an_error()
        {
            using var run = new ProgramRun();
            Assert.Equal(0, run.Run("--help"));
            Assert.Contains("--testSuite", run.Output);

            // With no arguments, the required tfsUrl is missing, so the run fails and names the
            // option.
            Assert.NotEqual(0, run.Run());
            Assert.Contains("tfsUrl", run.Output);
        }

        [Fact]
        public void Push_creates_test_cases_and_tags_the_feature_files()
        {
            using var run = new ProgramRun();
            Assert.Equal(0, run.Run("--tfsUrl", ProgramRun.ProjectUrl, "--user", "me", "--password", "pw", "--disableStats"));

            // Three definitions and four scenarios are ProgramRun's two feature files together.
            Assert.Contains("3 scenario definitions (4 scenarios) synchronized.", run.Output);
            var add = run.ReadFeature("Add.feature");
            // The @tfs tag with the project URL becomes the first text of the file.
            Assert.StartsWith("@tfs:" + ProgramRun.ProjectUrl, add);
            // The pattern accepts the @tc tag on either side of @smoke.
            Assert.Matches(@"@tc:\d+\s+@smoke|@smoke\s+@tc:\d+", add);
            Assert.True(File.Exists(run.StoreFile));

            // A second run finds nothing to change.
            Assert.Equal(0, run.Run("--tfsUrl", ProgramRun.ProjectUrl, "--user", "me", "--password", "pw", "--disableStats"));
            // The second run leaves Add.feature exactly as the first run wrote it.
            Assert.Equal(add, run.ReadFeature("Add.feature"));
        }
    }
}

/*
 * Both tests run the program with no licence file, or with a bad one, and check the exit code and
 * the error text. The second test also checks that nothing was written: no feature tag and no
 * store file.
 */
using System.IO;
using System.Linq;
using Xunit;
using static BelroDor.MTM.Tests.PushJobTests;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Without a licence file the free licence and its limits apply; a --license file that is
    /// not a licence is refused.
    /// </summary>
    public class LicenseJobTests
    {
        [Fact]
        public void Without_a_licence_file_the_free_licence_stops_at_30_scenarios()
        {
            using var run = new ProgramRun();
            // One outline with 31 example rows, one more than the free limit of 30.
            run.WriteFeature("Add.feature", "Feature: Add\n\nScenario Outline: Many\n\tGiven I have entered <a>\n\nExamples:\n\t| a |\n" +
                string.Concat(Enumerable.Range(1, 31).Select(i => $"\t| {i} |\n")));

            Assert.Equal(100, run.Run(Push()));
            Assert.Contains("Free mode, limitations applied.", run.Output);
            Assert.Contains("ERROR: Your license type does not allow synchronizing more than 30 scenarios", run.Output);
        }

        [Fact]
        public void A_file_that_is_not_a_licence_is_refused_before_anything_is_synchronized()
        {
            using var run = new ProgramRun();
            File.WriteAllText(Path.Combine(run.Folder, "short.lic"), "not a licence");
            // wrong.lic has the line layout of a licence file, but its content fails when it is
            // read.
            File.WriteAllText(Path.Combine(run.Folder, "wrong.lic"), "ABCDE\nQUJDRA==\nJohn Doe\n");

            Assert.Equal(100, run.Run(Push("--license", "short.lic")));
            Assert.Contains($"ERROR: Unable to read license from file '{Path.Combine(run.Folder, "short.lic")}'.", run.Output);
            Assert.Contains("    Invalid license file format!", run.Output);

            // Only a non-zero exit code is required here, together with the data length message.
            Assert.NotEqual(0, run.Run(Push("--license", "wrong.lic")));
            Assert.Contains("ERROR: Data length is invalid", run.Output);
            // Neither refused run tagged a feature or created the store file, so the licence is
            // checked before any server write.
            Assert.DoesNotContain("@tc:", run.ReadFeature("Add.feature"));
            Assert.False(File.Exists(run.StoreFile));
        }
    }
}

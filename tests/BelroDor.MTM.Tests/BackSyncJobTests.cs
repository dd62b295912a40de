/*
 * Runs the program in a project through ProgramRun and pushes first. It then changes test cases on
 * the server and synchronizes back through BehindLicenceCheck, which gets past the licence check
 * that a plain -b run stops at. The checks cover a title written back together with its step
 * table, a doc string closing right before the next scenario, and a background that must not be
 * copied. A change on both sides must prompt for a choice, answered from scripted console input.
 */
using System.Text.RegularExpressions;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Back sync (-b): without a licence file the run stops at the licence check; behind it,
    /// a test case changed on the server flows back into the feature file, and a change on both
    /// sides asks which one to keep.
    /// </summary>
    public class BackSyncJobTests
    {
        /// <summary>
        /// Connection and credential arguments; the first test appends -b to them.
        /// </summary>
        private static readonly string[] Push = { "--tfsUrl", ProgramRun.ProjectUrl, "--user", "me", "--password", "pw", "--disableStats" };

        [Fact]
        public void Back_sync_stops_at_the_licence_check_without_a_licence()
        {
            using var run = new ProgramRun();
            // Exit code 100 marks the licence stop, and the feature file still has no test case
            // tag, so no scenario was linked before the check.
            Assert.Equal(100, run.Run(Push.Append("-b").ToArray()));
            Assert.Contains("Your license type does not allow two-way synchronization.", run.Output);
            Assert.DoesNotContain("@tc:", run.ReadFeature("Add.feature"));
        }

        [Fact]
        public void A_title_changed_on_the_server_flows_back_into_the_feature_file()
        {
            using var run = new ProgramRun();
            // The push links the scenarios to test cases, which gives TestCaseId a tag to read.
            Assert.Equal(0, run.Run(Push));
            // The server title includes the "Scenario:" keyword, and the same text is expected as
            // the scenario line in the feature file.
            BehindLicenceCheck.ChangeOnServer(BehindLicenceCheck.TestCaseId(run, "Divide.feature"), "System.Title", "Scenario: Divide ten by two");

            var output = BehindLicenceCheck.Synchronize(run);

            Assert.Contains("Re-synchronizing scenario 'Divide two numbers'...", output);
            Assert.Contains("Scenario: Divide ten by two", run.ReadFeature("Divide.feature"));
            // The step's table comes back with its header row.
            Assert.Matches(@"\|\s*result\s*\|\s+\|\s*5\s*\|", run.ReadFeature("Divide.feature"));
        }

        [Fact]
        public void A_server_change_to_a_scenario_that_ends_in_a_doc_string_keeps_the_line_after_it()
        {
            using var run = new ProgramRun();
            // The closing doc string delimiter is followed directly by the next "Scenario:" line,
            // with no blank line between.
            run.WriteFeature("Divide.feature", "Feature: Divide\n\nScenario: Divide two numbers\n\tWhen I divide 10 by 2\n\tThen the screen shows\n\t\t\"\"\"\n\t\t5\n\t\t\"\"\"\nScenario: Divide by one\n\tWhen I divide 7 by 1\n");
            Assert.Equal(0, run.Run(Push));
            // Captures the second scenario's tag and header as written by the push, for comparison
            // after back sync.
            var nextTag = Regex.Match(run.ReadFeature("Divide.feature"), @"@tc:\d+\s+Scenario: Divide by one").Value;
            BehindLicenceCheck.ChangeOnServer(BehindLicenceCheck.TestCaseId(run, "Divide.feature"), "System.Title", "Scenario: Divide ten by two");

            BehindLicenceCheck.Synchronize(run);

            var divide = run.ReadFeature("Divide.feature");
            Assert.Contains("Scenario: Divide ten by two", divide);
            // The next scenario keeps its test case tag, so it is not pushed as a new test case.
            Assert.Contains(nextTag, divide);
        }

        [Fact]
        public void A_server_change_flows_back_without_copying_the_background_into_the_scenario()
        {
            using var run = new ProgramRun();
            Assert.Equal(0, run.Run(Push));
            BehindLicenceCheck.ChangeOnServer(BehindLicenceCheck.TestCaseId(run, "Add.feature"), "System.Title", "Scenario: Add two big numbers");

            BehindLicenceCheck.Synchronize(run);

            var feature = run.ReadFeature("Add.feature");
            Assert.Contains("Scenario: Add two big numbers", feature);
            // The phrase occurs exactly once, so writing the scenario back did not add the
            // background's step to it.
            Assert.Single(Regex.Matches(feature, "a calculator"));
        }

        [Fact]
        public void A_change_on_both_sides_asks_and_R_takes_the_server_version()
        {
            using var run = new ProgramRun();
            Assert.Equal(0, run.Run(Push));
            BehindLicenceCheck.ChangeOnServer(BehindLicenceCheck.TestCaseId(run, "Divide.feature"), "System.Title", "Scenario: Divide ten by two");
            // Changing a local step as well makes both sides changed, which triggers the prompt.
            run.WriteFeature("Divide.feature", run.ReadFeature("Divide.feature").Replace("When I divide by 2", "When I divide by 5"));

            var oldIn = Console.In;
            // The scripted input gives "x" before "R". The finally block restores the real console
            // for other tests.
            Console.SetIn(new StringReader("x\nR\n"));
            string output;
            try
            {
                output = BehindLicenceCheck.Synchronize(run);
            }
            finally
            {
                Console.SetIn(oldIn);
            }

            Assert.Contains("(L - Local, R - Remote, S - Skip)", output);
            var divide = run.ReadFeature("Divide.feature");
            Assert.Contains("Scenario: Divide ten by two", divide);
            // The server version wins, so the local change from 2 to 5 is dropped.
            Assert.Contains("When I divide by 2", divide);
        }
    }
}

/*
 * Turns event tracking back on by reflection, then compares GoogleAnalyticsApi.Sent before and
 * after runs with and without --disableStats. The second test runs with an unparsable URL, with
 * and without -v, and compares the error text.
 */
using System.Linq;
using System.Reflection;
using BelroDor.MTM.Interfaces.EventTracking;
using Xunit;
using static BelroDor.MTM.Tests.PushJobTests;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Statistics go to the statistics service unless --disableStats; -v shows the whole error.
    /// </summary>
    public class StatsJobTests
    {
        [Fact]
        public void Statistics_are_recorded_unless_disabled()
        {
            using var run = new ProgramRun();
            // Disabling lasts for the process, as for one run of the program; an earlier test may have done it.
            typeof(EventTracker).GetField("isEnabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            // Sent only grows during the process, so its count before the run lets Skip look at
            // this run's events alone.
            var sent = GoogleAnalyticsApi.Sent.Count;

            Assert.Equal(0, run.Run("--tfsUrl", ProgramRun.ProjectUrl, "--user", "me", "--password", "pw"));
            Assert.Contains(GoogleAnalyticsApi.Sent.Skip(sent), e => e.StartsWith("event sync/start/"));
            Assert.Contains(GoogleAnalyticsApi.Sent.Skip(sent), e => e == "event sync/scen//3");

            sent = GoogleAnalyticsApi.Sent.Count;
            // Push adds --disableStats, so no event may be added.
            Assert.Equal(0, run.Run(Push()));
            Assert.Equal(sent, GoogleAnalyticsApi.Sent.Count);
        }

        [Fact]
        public void Verbose_errors_show_the_whole_exception_chain()
        {
            using var run = new ProgramRun();
            // Builds the same arguments as Push, except that the URL cannot be parsed.
            string[] BadUrl(params string[] more) => new[] { "--tfsUrl", "no-url", "--user", "me", "--password", "pw", "--disableStats" }.Concat(more).ToArray();

            Assert.Equal(100, run.Run(BadUrl()));
            Assert.Contains("ERROR: Invalid TFS/VSTS project URL: no-url", run.Output);
            Assert.Contains("    Unable to parse TFS project URL: no-url", run.Output);
            // Without -v, the message and the indented inner message are shown with no exception
            // type names.
            Assert.DoesNotContain("Exception", run.Output);

            // With -v, the outer and inner exception types are shown, joined by the ---> marker.
            Assert.Equal(100, run.Run(BadUrl("-v")));
            Assert.Contains("BelroDor.MTM.Interfaces.BelroDorException: Invalid TFS/VSTS project URL: no-url", run.Output);
            Assert.Contains("---> System.InvalidOperationException: Unable to parse TFS project URL: no-url", run.Output);
        }
    }
}

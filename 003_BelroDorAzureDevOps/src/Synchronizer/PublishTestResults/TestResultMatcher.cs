/*
 * Picks one runner-specific matcher for a loaded run and routes result lookups through it. The
 * choice is made lazily on the first call to DetectTestRunner or GetTestResult and is then cached.
 * Every later call on the same instance reuses that matcher, even when it is given a different
 * run.
 */
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class TestResultMatcher
    {
        private readonly BelroDorTracer _tracer;
        /// <summary>
        /// Order matters here: for each adapter type, the first matcher whose CanMatch accepts it
        /// is the one used.
        /// </summary>
        private readonly ITestRunnerResultMatcher[] _matchers =
        {
            new MsTestTestResultMatcher(),
            new SpecRunTestResultMatcher(),
            new XUnitTestRunnerResultMatcher(),
            new NUnitTestRunnerResultMatcher(),
            new HiptestTestResultMatcher()
        };

        private ITestRunnerResultMatcher _matcher;

        public TestResultMatcher(BelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public TestRunner DetectTestRunner(LocalTestRun localTestRun)
        {
            EnsureMatcher(localTestRun);
            return _matcher.TestRunner;
        }

        public TestRunUnitTestResult GetTestResult(LocalTestRun localTestRun, string featureName, string scenarioName, string folder, string defaultNamespace, bool isScenarioOutline)
        {
            EnsureMatcher(localTestRun);

            return _matcher.GetTestResult(localTestRun, featureName, scenarioName, folder, defaultNamespace, isScenarioOutline, _tracer);
        }

        private void EnsureMatcher(LocalTestRun localTestRun)
        {
            if (_matcher != null)
                return;

            _matcher = CreateMatcher(localTestRun);
        }

        private ITestRunnerResultMatcher CreateMatcher(LocalTestRun localTestRun)
        {
            // Each distinct adapter type maps to its first accepting matcher, and types that no
            // matcher accepts are dropped. Several types sharing one matcher instance count once,
            // so two differently spelled MsTest adapter names still yield a single matcher.
            var appliedMatchers = localTestRun.TestDefinitions
                .Where(td => td.AdapterTypeName != null)
                .Select(td => td.AdapterTypeName)
                .Distinct()
                .ToArray()
                .Select(atn => _matchers.FirstOrDefault(m => m.CanMatch(atn)))
                .Where(m => m != null)
                .Distinct()
                .ToArray();

            // With no recognised adapter, including an empty run, MsTest is assumed. More than one
            // distinct matcher raises BelroDorException instead.
            if (appliedMatchers.Length == 0)
            {
                _tracer?.TraceWarning("Unable to detect test framework from the test result file. Using MsTest.");
                return _matchers.OfType<MsTestTestResultMatcher>().FirstOrDefault();
            }
            if (appliedMatchers.Length > 1)
                throw new BelroDorException("The test result file contains test results from multiple executors. Processing such files is not supported yet.");

            return appliedMatchers[0];
        }
    }
}

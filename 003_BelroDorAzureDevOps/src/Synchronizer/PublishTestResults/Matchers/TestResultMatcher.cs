/*
 * Picks one runner-specific matcher from the adapter names in a LocalTestRun and hands runner
 * detection and per-scenario result lookup to it. The choice is made on the first call to either
 * public method and then cached, so later calls reuse it even when they pass a different run.
 */
using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public class TestResultMatcher
    {
        private readonly BelroDorTracer _tracer;
        private ITestRunnerResultMatcher _matcher;
        /// <summary>
        /// Order matters: each adapter name goes to the first matcher in this list that accepts it.
        /// </summary>
        private readonly ITestRunnerResultMatcher[] _matchers = new ITestRunnerResultMatcher[] { new MsTestTestResultMatcher(), new SpecRunTestResultMatcher(), new XUnitTestRunnerResultMatcher(), new NUnitTestRunnerResultMatcher(), new HiptestTestResultMatcher(), new PythonBehaveTestResultMatcher(), new CucumberJavaTestResultMatcher(), new PyTestBddTestResultMatcher() };

        public TestResultMatcher(BelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        private void EnsureMatcher(LocalTestRun localTestRun)
        {
            if (_matcher != null)
                return;

            _matcher = CreateMatcher(localTestRun);
        }

        private ITestRunnerResultMatcher CreateMatcher(LocalTestRun localTestRun)
        {
            // Null adapter names are skipped, repeated names are looked up once and names accepted
            // by the same matcher collapse, so a run whose definitions all share one adapter
            // yields at most one matcher.
            var matchers = localTestRun.TestDefinitions.Where(td => td.AdapterTypeName != null).Select(td => td.AdapterTypeName).Distinct().ToArray().Select(atn => _matchers.FirstOrDefault(m => m.CanMatch(atn))).Where(m => m != null).Distinct().ToArray();

            // With no recognised adapter, an empty run included, MsTest is used after a warning;
            // more than one distinct matcher is an error.
            if (matchers.Length == 0)
            {
                _tracer?.TraceWarning($"Unable to detect test framework from the test result file. Using MsTest.");
                return _matchers.OfType<MsTestTestResultMatcher>().FirstOrDefault();
            }
            if (matchers.Length > 1)
                throw new BelroDorException($"The test result file contains test results from multiple executors. Processing such files is not supported yet.");

            return matchers[0];
        }

        public TestRunner DetectTestRunner(LocalTestRun localTestRun)
        {
            EnsureMatcher(localTestRun);
            return _matcher.TestRunner;
        }

        public TestRunUnitTestResult GetTestResult(LocalTestRun localTestRun, string featureName, string scenarioName, string featureFilePath, string defaultNamespace, bool isScenarioOutline)
        {
            EnsureMatcher(localTestRun);
            return _matcher.GetTestResult(localTestRun, featureName, scenarioName, featureFilePath, defaultNamespace, isScenarioOutline, _tracer);
        }
    }
}

/*
 * Mutable property holder implementing ITestResultContext; it bundles the publish context, the
 * test run context and the test case result details.
 */
using BelroDor.PublishTestResults;
using BelroDor.Tracing;

namespace BelroDor.Tasks.PublishTestResults
{
    public class TestResultContext : ITestResultContext
    {
        public IPublishTestResultContext PublishTestResultContext { get; set; }
        
        public ITestRunContext TestRunContext { get; set; }
        
        public TestCaseResultDetails TestCaseResultDetails { get; set; }
    }
}

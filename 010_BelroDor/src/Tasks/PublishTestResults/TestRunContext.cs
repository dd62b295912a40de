/*
 * Settable data holder implementing ITestRunContext; it holds the publish context plus a test
 * run's identifier and URL.
 */
using BelroDor.PublishTestResults;
using BelroDor.Tracing;

namespace BelroDor.Tasks.PublishTestResults
{
    public class TestRunContext : ITestRunContext
    {
        public IPublishTestResultContext PublishTestResultContext { get; set; }
        
        public string TestRunId { get; set; }
        
        public string TestRunUrl { get; set; }
    }
}

/*
 * Context of one test run, exposing its id, URL and owning publish context.
 */
namespace BelroDor.PublishTestResults;

public interface ITestRunContext
{
    IPublishTestResultContext PublishTestResultContext { get; }

    string TestRunId { get; }
    string TestRunUrl { get; }
}

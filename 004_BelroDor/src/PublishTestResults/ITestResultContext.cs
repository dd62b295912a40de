/*
 * Context of a single test case result, linking back to its run and publish contexts.
 */
namespace BelroDor.PublishTestResults;

public interface ITestResultContext
{
    IPublishTestResultContext PublishTestResultContext { get; }
    ITestRunContext TestRunContext { get; }
    TestCaseResultDetails TestCaseResultDetails { get; }
}

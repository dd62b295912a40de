/*
 * Handling when a test point is missing; SkipTestResult is zero, the default.
 */
namespace BelroDor.Configuration
{
    public enum OnTestPointMissingHandling
    {
        SkipTestResult,
        Warning,
        Error
    }
}

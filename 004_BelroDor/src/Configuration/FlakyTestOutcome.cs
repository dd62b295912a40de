/*
 * Choice of outcome to record; LastAttemptOutcome is zero, so it is the default.
 */
namespace BelroDor.Configuration
{
    public enum FlakyTestOutcome
    {
        LastAttemptOutcome,
        Failed,
    }
}

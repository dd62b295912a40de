/*
 * Skips the current scenario without failing it; its message, or "Skipped." when none is given, is
 * traced as a warning.
 */
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    public class SkipFromConflictException : BelroDorException
    {
        public string SkipMessage { get; } = "Skipped.";

        public SkipFromConflictException()
        {
        }

        public SkipFromConflictException(string message): base(message)
        {
            SkipMessage = message;
        }
    }
}

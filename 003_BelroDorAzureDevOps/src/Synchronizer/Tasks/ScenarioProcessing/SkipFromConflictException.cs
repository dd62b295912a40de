using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    /// <summary>
    /// Carries the text traced when a conflict skips a scenario; the default is "Skipped.".
    /// </summary>
    public class SkipFromConflictException : BelroDorException
    {
        public string SkipMessage { get; } = "Skipped.";

        public SkipFromConflictException()
        {
        }

        /// <summary>
        /// The given text becomes both the exception message and SkipMessage.
        /// </summary>
        public SkipFromConflictException(string message) : base(message)
        {
            SkipMessage = message;
        }
    }
}

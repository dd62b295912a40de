using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    public class SkipFromConflictException : BelroDorException
    {
        /// <summary>
        /// Default text shown when the parameterless constructor is used.
        /// </summary>
        public string SkipMessage { get; } = "Skipped.";
        public SkipFromConflictException() { }
        public SkipFromConflictException(string message) : base(message)
        {
            SkipMessage = message;
        }
    }
}

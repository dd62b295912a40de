using BelroDor.Utils;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    /// <summary>
    /// Carries the synchronization-cancelled error code; it is handled by the generic
    /// BelroDorException clause, so it fails only this artifact.
    /// </summary>
    public class FailFromConflictException : BelroDorException
    {
        public FailFromConflictException(string message) : base(ErrorCode.TestCaseSynchronizationCancelled, message)
        {
        }
    }
}

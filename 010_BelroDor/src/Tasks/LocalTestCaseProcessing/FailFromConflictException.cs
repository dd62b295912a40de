/*
 * Exception for synchronization conflicts that always carries ErrorCode.SynchronizationConflict
 * with the given message.
 */
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public class FailFromConflictException : BelroDorException
    {
        public FailFromConflictException(string message) : base(ErrorCode.SynchronizationConflict, message)
        {
        }
    }
}

/*
 * Conflict skip; ScenarioTaskBase counts it as skipped and traces its message subtly.
 */
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public class SkipFromConflictException : BelroDorSkipException
    {
        public SkipFromConflictException()
        {
        }

        public SkipFromConflictException(string message) : base(message)
        {
        }
    }
}

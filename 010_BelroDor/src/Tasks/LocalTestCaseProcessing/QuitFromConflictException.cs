/*
 * Signals cancellation; ScenarioTaskBase counts it as a failure and returns FailedAndQuit.
 */
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public class QuitFromConflictException : BelroDorException
    {
        public QuitFromConflictException()
            : base(ErrorCode.PushAggregatedUpdateCancel)
        {
        }
    }

}

/*
 * Signals a retry; ScenarioTaskBase enqueues a fresh task until the aggregator refuses more
 * retries.
 */
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public class RetryScenarioSynchronizationException : BelroDorException
    {
        public RetryScenarioSynchronizationException()
            : base(ErrorCode.PushLocalTestCaseRetry)
        {
        }
    }
}

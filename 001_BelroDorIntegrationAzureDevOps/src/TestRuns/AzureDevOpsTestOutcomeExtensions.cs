/*
 * Maps each local test outcome to the Azure DevOps outcome used when publishing results. Most
 * values map one to one, and a few are folded together.
 */
using BelroDor.PublishTestResults;

namespace BelroDor.Integration.AzureDevOps.TestRuns
{
    public static class AzureDevOpsTestOutcomeExtensions
    {
        public static AdoTestOutcome ToAzureDevOpsOutcome(this TestOutcome outcome)
        {
            switch (outcome)
            {
                case TestOutcome.Error:
                    return AdoTestOutcome.Error;
                case TestOutcome.Failed:
                    return AdoTestOutcome.Failed;
                case TestOutcome.Timeout:
                    return AdoTestOutcome.Timeout;
                case TestOutcome.Aborted:
                    return AdoTestOutcome.Aborted;
                case TestOutcome.Inconclusive:
                    return AdoTestOutcome.Inconclusive;
                case TestOutcome.Passed:
                    return AdoTestOutcome.Passed;
                case TestOutcome.Blocked:
                    return AdoTestOutcome.Blocked;
                case TestOutcome.NotExecuted:
                    return AdoTestOutcome.NotExecuted;
                case TestOutcome.Warning:
                // NotFound has no matching value of its own and is reported as Warning, the same
                // as Warning.
                case TestOutcome.NotFound:
                    return AdoTestOutcome.Warning;
                // FlakyInconclusive is reported as Passed.
                case TestOutcome.FlakyInconclusive:
                    return AdoTestOutcome.Passed;
                case TestOutcome.NotApplicable:
                    return AdoTestOutcome.NotApplicable;
                // PrioritySkipped and OptionalPending both become InProgress.
                case TestOutcome.PrioritySkipped:
                    return AdoTestOutcome.InProgress;
                case TestOutcome.OptionalPending:
                    return AdoTestOutcome.InProgress;
                // TimeNotProcessablePending is reported as NotExecuted, and NotAuthorized as
                // NotApplicable.
                case TestOutcome.TimeNotProcessablePending:
                    return AdoTestOutcome.NotExecuted;
                case TestOutcome.NotAuthorized:
                    return AdoTestOutcome.NotApplicable;
                // The All member maps to the MaxValue member.
                case TestOutcome.All:
                    return AdoTestOutcome.MaxValue;
                // Any value not listed above, including a number outside the enum, falls back to
                // NotExecuted.
                default:
                    return AdoTestOutcome.NotExecuted;
            }
        }
    }
}

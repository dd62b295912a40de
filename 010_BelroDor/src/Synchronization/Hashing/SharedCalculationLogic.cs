/*
 * Packs the synchronization format and automation options that affect a hash into one integer of
 * bit flags, so that a change to any of them can be detected. The value is only a marker, and
 * nothing here reads it back.
 */
using BelroDor.Analyzing;
using BelroDor.Configuration;

namespace BelroDor.Synchronization.Hashing
{
    /// <summary>
    /// CalculateFlagsHash sets one bit per option, and most bits are set when an option is off
    /// rather than on. For example, automation disabled (16) plus PrefixTitle off (8) gives 24. The
    /// enum value of ShowParameterListStep is shifted into bit 8 and upward, and only for
    /// data-driven artifacts, so a value of 2 adds 512. With every option in its zero-contributing
    /// state the result is 0.
    /// </summary>
    internal static class SharedCalculationLogic
    {
        internal const string RemovedLocalItemHashValue = "0000180E4CE2E5FB417798BB2C419051";

        public static int CalculateFlagsHash(ArtifactSyncData artifactSyncData, BelroDorConfiguration configuration)
        {
            var isDataDriven = artifactSyncData.IsDataDriven;
            var (format, automation) = configuration.Synchronization;
            var tagRestPat = configuration.Remote.Scope.IsType("Tag");

            int result = 0;
            result += format.UseExpectedResult == true ? 1 : 0;
            result += format.SyncDataTableAsText ? 2 : 0;
            result += format.PrefixBackgroundSteps ? 0 : 4;
            result += format.PrefixTitle ? 0 : 8;
            result += automation.Enabled ? 0 : 16;
            bool doNotSetTestAutomationStatus = automation.Enabled && automation.TestExecutionStrategy != TestExecutionStrategy.WithoutOutcome;
            result += isDataDriven && doNotSetTestAutomationStatus ? 32 : 0;
            bool hasEmptyExpectedResultValue = !string.IsNullOrWhiteSpace(format.EmptyExpectedResultValue);
            result += hasEmptyExpectedResultValue ? 64 : 0;
            bool replaceOutcomeWithSharedStep = automation.Enabled && automation.TestExecutionStrategy == TestExecutionStrategy.AbstractToSharedStep;
            result += replaceOutcomeWithSharedStep ? 128 : 0;
            if (isDataDriven)
                result += (int)format.ShowParameterListStep << 8;
            result += tagRestPat ? 1024 : 0;
            return result;
        }
    }
}

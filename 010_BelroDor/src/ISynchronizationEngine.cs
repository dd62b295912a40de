using BelroDor.Configuration.Wizards;

namespace BelroDor
{
    /// <summary>
    /// Values are grouped by range, so callers may test a range rather than each value.
    /// </summary>
    public enum CommandResult
    {
        // 0-9: OK
        Completed = 0,
        Warnings = 5, 

        // 10-19: Normal error - the sync failed to complete
        WarningsAsErrors = 10,
        /// <summary>
        /// Carries over the most severe error category that was reached.
        /// </summary>
        EffectiveErrorsCategory = 11,
        AuxiliaryAssetErrors = 12,
        WorkItemSynchronizationErrors = 15,
        Errors = 18,
        /// <summary>
        /// Sits just past the 10-19 error range, between the normal and unhandled failures.
        /// </summary>
        Cancelled = 20,

        // 90-99 Unhandled error - most probably a bug
        UnhandledError = 90,

        // 100-110 - setup error - cannot start the command
        ConfigurationError = 100,
        CommandLineError = 101,

        /// <summary>
        /// Last value of the setup range, used when no other result applies.
        /// </summary>
        Unknown = 110,
    }

    /// <summary>
    /// Each command returns one CommandResult.
    /// </summary>
    public interface ISynchronizationEngine
    {
        CommandResult PerformLicenseCheck();
        CommandResult PerformInitialize(InitializeConfigContext initContext);
        CommandResult PerformUpgrade(ConfigUpgradeContext upgradeContext);
        CommandResult PerformPush();
        CommandResult PerformPull();
        CommandResult PerformPublishTestResults();
        CommandResult PerformReLink();
    }
}

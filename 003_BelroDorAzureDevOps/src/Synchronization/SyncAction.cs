namespace BelroDor.AzureDevOps.Synchronization
{
    /// <summary>
    /// Entry point of the main tasks of BelroDor.
    /// </summary>
    public enum SyncAction
    {
        /// <summary>
        /// Push features and scenarios in AZDO/Jira
        /// </summary>
        Push,
        /// <summary>
        /// Pull infos about features and scenatios in AZDO/Jira i.e. create test cases if missing in featurea and scenarios in AZDO/Jira
        /// </summary>
        Pull,
        /// <summary>
        /// Publish test execution results from file to AZDO/Jira
        /// </summary>
        PublishTestResults,
        /// <summary>
        /// Dumps the license info
        /// </summary>
        LicenseCheck,

        /// <summary>
        /// Restores links between local scenarios and test cases.
        /// </summary>
        ReLink
    }
}

namespace BelroDor.AzureDevOps
{
    /// <summary>
    /// Values are process exit codes. Completed is 0 and the failure codes are 10 or higher, while
    /// Warnings is 5. Unknown is 110, the highest value.
    /// </summary>
    public enum CommandResult
    {
        Unknown = 110,

        // the command failed with an unhandled error
        UnhandledError = 90,

        // the command failed due to an error in configuration or parameters
        ConfigurationError = 100,

        // The command is completed. 
        Completed = 0,

        // Completed with warnings (duplicated, missing parameters, missing work items to link)
        Warnings = 5,

        // at least one test case was synchronized with errors, see console or logs for details
        TestCaseErrors = 10,

        // A sub-action was not completed due to some errors
        Errors = 11
    }
}

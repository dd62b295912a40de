/*
 * Enum of test run kinds, with Manual as the zero default.
 */
namespace BelroDor.AzureDevOps.Configuration;

public enum TestRunType
{
    Manual,
    Automated
}

/*
 * Enum of Jira test management options, with Undefined as zero.
 */
namespace BelroDor.AzureDevOps.Configuration;

public enum JiraTcmSolution
{
    Undefined = 0,
    JiraTcmCustomization = 1,
    ZephyrScale = 2,
    ZephyrSquad = 3,
    Xray = 4
}

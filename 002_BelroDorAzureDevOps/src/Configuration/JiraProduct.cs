/*
 * Enum of Jira deployment kinds, with AutoDetect as the zero default.
 */
namespace BelroDor.AzureDevOps.Configuration;

public enum JiraProduct
{
    AutoDetect,
    Cloud,
    DataCenter
}

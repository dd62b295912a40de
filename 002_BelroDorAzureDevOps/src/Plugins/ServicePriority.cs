/*
 * Integer priority constants: High is 10, Normal is 0 and Low is -10.
 */
namespace BelroDor.AzureDevOps.Plugins;

public static class ServicePriority
{
    public const int High = 10;
    public const int Normal = 0;
    public const int Low = -10;
}

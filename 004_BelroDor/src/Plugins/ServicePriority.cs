/*
 * Named integer priority levels ordered High (10), Normal (0), Low (-10).
 */
namespace BelroDor.Plugins;

public static class ServicePriority
{
    public const int High = 10;
    public const int Normal = 0;
    public const int Low = -10;
}

/*
 * Jira deployment choice; AutoDetect is zero, so it is the default.
 */
namespace BelroDor.Configuration
{
    public enum JiraProduct
    {
        AutoDetect,
        Cloud,
        DataCenter,
    }
}

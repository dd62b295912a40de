/*
 * Test management choice for Jira; Undefined is zero, the default.
 */
namespace BelroDor.Configuration
{
    public enum JiraTcmSolution
    {
        Undefined,
        Ignore,
        ConnectionCheck,
        JiraTcmCustomization,
        ZephyrScale,
        ZephyrSquad,
        Xray,
    }
}

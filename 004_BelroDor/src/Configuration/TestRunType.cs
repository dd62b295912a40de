/*
 * Test run kind; Manual is zero, so it is the default.
 */
namespace BelroDor.Configuration;

public enum TestRunType
{
    Manual,
    Automated
}

/*
 * Choice of handling for additional test cases; Warning is zero, the default.
 */
namespace BelroDor.Configuration
{
    public enum HierarchyOnAdditionalTestCasesHandling
    {
        Warning = 0,
        Keep = 1,
        Remove = 2,
    }
}

/*
 * Work item type names for suites and cases, with defaults preset.
 */
namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class WorkItemTypes
    {
        public string TestSuite { get; set; } = "Test Suite";
        public string TestCase { get; set; } = "Test Case";
    }
}

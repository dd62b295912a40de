using BelroDor.Configuration;

namespace BelroDor.Integration.TestCaseManagement
{
    /// <summary>
    /// Names of the work item types used for suites and test cases; the defaults match the native
    /// type names and can be overridden.
    /// </summary>
    public class WorkItemTypes
    {
        /// <summary>
        /// The name of the native "Test Suite" work item type. (optional)
        /// </summary>
        public string TestSuite { get; set; } = "Test Suite";

        /// <summary>
        /// The name of the native "Test Case" work item type. (optional)
        /// </summary>
        public string TestCase { get; set; } = "Test Case";
    }
}

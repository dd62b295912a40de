#nullable disable
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    /// <summary>
    /// Well-known custom field category identifiers. For user-defined value, freetext is also accepted.
    /// </summary>
    public static class CustomFieldCategory
    {
        /// <summary>
        /// Test Case entity category
        /// </summary>
        public const string TestCase = "TEST_CASE";
        /// <summary>
        /// Test Plan entity category
        /// </summary>
        public const string TestPlan = "TEST_PLAN";
        /// <summary>
        /// Test Run and Test Result entities category
        /// </summary>
        public const string TestRun = "TEST_RUN";
    }
}

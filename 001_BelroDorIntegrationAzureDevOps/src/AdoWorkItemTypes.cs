using BelroDor.Integration.TestCaseManagement;

namespace BelroDor.Integration.AzureDevOps
{
	/// <summary>
	/// Contains the names of the work item types used in Azure DevOps.
	/// </summary>
	public class AdoWorkItemTypes
	{
        /// <summary>
        /// Defaults used when no custom work item type names are configured.
        /// </summary>
        private const string DefaultTestCaseWorkItemName = "Test Case";
        private const string DefaultTestSuiteWorkItemName = "Test Suite";
        private const string DefaultTestPlanWorkItemName = "Test Plan";

		/// <summary>
		/// The name of the Test Case work items type used in Azure DevOps.
		/// This is usually <i>Test Case</i>.
		/// </summary>
		public ManagedWorkItemType TestCase { get; } = new ManagedWorkItemType(DefaultTestCaseWorkItemName, true);

        /// <summary>
        /// The name of the Test Suite work items type used in Azure DevOps.
        /// This is usually always <i>Test Suite</i>.
        /// </summary>
        public string TestSuite { get; } = DefaultTestSuiteWorkItemName;

        /// <summary>
        /// The name of the Test Plan work item type used in Azure DevOps.
        /// This is usually always <i>Test Plan</i>.
        /// </summary>
        public string TestPlan { get; set; } = DefaultTestPlanWorkItemName;
	}
}

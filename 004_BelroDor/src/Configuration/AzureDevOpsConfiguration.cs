namespace BelroDor.Configuration
{
    /// <summary>
    /// Each name left null counts as not customized. IsCustomized turns true as soon as any one
    /// name is set, even to an empty string, because only null is tested.
    /// </summary>
    public class AzureDevOpsConfiguration
    {
        /// <summary>
        /// Gets or sets the name of the work item type that is used as a test case during Test Run event publishing. The default value is 'Test Case'.
        /// </summary>
        /// <value>The name of the test case work item.</value>
        public string TestCaseWorkItemName { get; set; }

        /// <summary>
        /// Gets or sets the name of the work item type that is used as a test suite during Test Run event publishing. The default value is 'Test Suite'.
        /// </summary>
        /// <value>The name of the test suite work item.</value>
        public string TestSuiteWorkItemName { get; set; }

        /// <summary>
        /// Gets or sets the name of the link type between the test suite and test case work items during Test Run event publishing. The default value is 'Tests'.
        /// </summary>
        /// <value>The name of the tests relation work item.</value>
        public string TestsRelationName { get; set; }

        /// <summary>
        /// Gets or sets the name of the link type between a feature work item and a parent test suite or test plan during Test Run event publishing. The default value is 'Related'.
        /// </summary>
        /// <value>The name of the related relation work item.</value>
        public string RelatedRelationName { get; set; }

        /// <summary>
        /// Gets or sets the name of the work item type that is used as a test plan during Test Run event publishing. The default value is 'Test Plan'.
        /// </summary>
        /// <value>The name of the test plan work item.</value>
        public string TestPlanWorkItemName { get; set; }

        /// <summary>
        /// Indicate if at least one of the settings are customized.
        /// </summary>
        public bool IsCustomized =>
            TestCaseWorkItemName != null ||
            TestSuiteWorkItemName != null ||
            TestsRelationName != null ||
            RelatedRelationName != null ||
            TestPlanWorkItemName != null;

        /// <summary>
        /// Accepts any values; the names are not compared against existing work item types or link
        /// types.
        /// </summary>
        public void CheckConfiguration()
        {

        }
    }
}

using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.TestCaseHierarchies
{
    /// <summary>
    /// Creates the test suites according to the local project folder structure and the file names
    /// </summary>
    public class AdoUpdateFolderAndFileBasedHierarchyTask : AdoUpdateFolderBasedHierarchyTask
    {
        /// <summary>
        /// Constructs the task
        /// </summary>
        /// <param name="hierarchyConfiguration">Hierarchy configuration</param>
        /// <param name="testSuiteManager">Test suite manager</param>
        public AdoUpdateFolderAndFileBasedHierarchyTask(HierarchyConfiguration hierarchyConfiguration, AdoTestSuiteManager testSuiteManager)
            : base(hierarchyConfiguration, testSuiteManager)
        {
        }

        /// <summary>
        /// Gets the suite path from the local test case container
        /// </summary>
        /// <param name="sourceDocument">Source document</param>
        protected override string GetSuitePathFromLocalTestCaseContainer(ISourceDocument sourceDocument)
        {
            var folder = sourceDocument.SourceReference.GetFolder();
            // Example: folder "Features/Auth" and file "Login.feature" give "Features/Auth/Login".
            var localContainerName = sourceDocument.SourceReference.GetNameWithoutExtension();
            // Files in the project root have no folder, so only the file name is used.
            if (!string.IsNullOrEmpty(folder))
            {
                return LogicalPathUtils.Combine(folder, localContainerName);
            }
            return localContainerName;
        }
    }
}

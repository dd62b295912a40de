using System;
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.TestCaseHierarchies
{
    /// <summary>
    /// Creates the test suites according to the local project folder structure and the document names
    /// </summary>
    public class AdoUpdateFolderAndDocumentNameBasedHierarchyTask : AdoUpdateFolderBasedHierarchyTask
    {
        /// <summary>
        /// Constructs the task
        /// </summary>
        /// <param name="hierarchyConfiguration">Hierarchy configuration</param>
        /// <param name="testSuiteManager">Test suite manager</param>
        public AdoUpdateFolderAndDocumentNameBasedHierarchyTask(HierarchyConfiguration hierarchyConfiguration, AdoTestSuiteManager testSuiteManager)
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
            // The document's own name wins; the file name without extension is used only when the
            // name is null.
            var localContainerName = sourceDocument.Name ??
                                     sourceDocument.SourceReference.GetNameWithoutExtension();
            // Example: a document named "Login/Logout" becomes the suite "Login_Logout".
            localContainerName = localContainerName.Replace('/', '_').Replace('\\', '_'); // ADO does not support '/' and '\' characters in test suite names
            if (!String.IsNullOrEmpty(folder))
            {
                return LogicalPathUtils.Combine(folder, localContainerName);
            }
            return localContainerName;
        }
    }
}

/*
 * Groups local test cases into suites by a path taken from each case's source document, which by
 * default is its folder; subclasses override GetSuitePathFromLocalTestCaseContainer to extend that
 * path. The groups are sorted by path, and an optional configured skip prefix is stripped from
 * each path. Each resulting path is then mapped to a node configuration through
 * GetNodeConfiguration and yielded with its test cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.TestCaseHierarchies
{
    /// <summary>
    /// Creates the test suites according to the local project folder structure
    /// </summary>
    public class AdoUpdateFolderBasedHierarchyTask : AdoUpdateTestCaseHierarchyTask
    {
        /// <summary>
        /// Constructs the task
        /// </summary>
        /// <param name="hierarchyConfiguration">Hierarchy configuration</param>
        /// <param name="testSuiteManager">Test suite manager</param>
        public AdoUpdateFolderBasedHierarchyTask(HierarchyConfiguration hierarchyConfiguration, AdoTestSuiteManager testSuiteManager)
            : base(hierarchyConfiguration, testSuiteManager)
        {
        }

        /// <summary>
        /// Gets the suite path from the local test case container
        /// </summary>
        /// <param name="sourceDocument">Source document</param>
        protected virtual string GetSuitePathFromLocalTestCaseContainer(ISourceDocument sourceDocument)
        {
            // Returns the folder of the source reference, so test cases from the same folder end
            // up in the same group.
            return sourceDocument.SourceReference.GetFolder();
        }

        /// <summary>
        /// Load test suites to be processed
        /// </summary>
        /// <param name="allTestCases">All test cases</param>
        /// <param name="context">Command context</param>
        protected override IEnumerable<TestSuiteProcessingDetails> LoadTestSuitesToBeProcessed(
            CommandContext context, ProcessedLocalTestCase[] allTestCases)
        {
            // Test cases whose source reference or project-relative path is null are left out and
            // get no suite.
            var localContainers = allTestCases
                .Where(tcs => tcs.SourceDocument.SourceReference?.ProjectRelativePath != null)
                .GroupBy(tcs => GetSuitePathFromLocalTestCaseContainer(tcs.SourceDocument))
                .PathOrderBy(g => g.Key)
                .ToArray();

            // Normalizes the prefix so it ends in exactly one '/'. As a result, 'tests' and
            // 'tests/' behave alike, and 'tests' does not match a folder such as 'tests2'.
            string skippedRootFolder = String.IsNullOrEmpty(_hierarchyConfiguration.SkipFolderPrefix)
                ? null
                : LogicalPathUtils.NormalizePath(_hierarchyConfiguration.SkipFolderPrefix).TrimEnd('/') + "/";
            foreach (var localContainer in localContainers)
            {
                var path = LogicalPathUtils.NormalizePath(localContainer.Key);
                if (skippedRootFolder != null)
                {
                    if (path.StartsWith(skippedRootFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: prefix 'tests/' and path 'tests/login/ui' give 'login/ui'. The
                        // comparison ignores case.
                        path = path.Substring(skippedRootFolder.Length);
                    }
                    else if (path.Equals(skippedRootFolder.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    {
                        // A group that sits directly in the skip folder maps to the root path.
                        path = "/";
                    }
                    else
                    {
                        // Any group outside the prefix stops the whole enumeration. Suites yielded
                        // before this point have already been handed to the consumer.
                        throw new BelroDorException(ErrorCode.TN_107_Local_test_case_source_skip_prefix_not_present,
                            $"The folder path of some local test cases '{localContainer.Key}' is not prefixed with the configured skip folder prefix '{_hierarchyConfiguration.SkipFolderPrefix}'.");
                    }
                }
                var nodeConfiguration = GetNodeConfiguration(path);
                yield return new TestSuiteProcessingDetails(nodeConfiguration, localContainer.ToArray());
            }
        }
    }
}

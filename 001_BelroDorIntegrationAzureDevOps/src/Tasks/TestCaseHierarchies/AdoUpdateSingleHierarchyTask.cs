/*
 * Puts every local test case into one Azure DevOps test suite. The hierarchy's root node
 * configuration supplies both the suite to process and the plan, id, title search and path used to
 * find the root. The base task drives the run and calls these overrides.
 */
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using System.Collections.Generic;

namespace BelroDor.Integration.AzureDevOps.Tasks.TestCaseHierarchies
{
    public class AdoUpdateSingleHierarchyTask : AdoUpdateTestCaseHierarchyTask
    {
        public AdoUpdateSingleHierarchyTask(HierarchyConfiguration hierarchyConfiguration, AdoTestSuiteManager testSuiteManager)
            : base(hierarchyConfiguration, testSuiteManager)
        {
        }

        /// <summary>
        /// Yields exactly one item: the configuration for the root path "/", paired with the full
        /// test case array, so no splitting by level or tag happens.
        /// </summary>
        protected override IEnumerable<TestSuiteProcessingDetails> LoadTestSuitesToBeProcessed(CommandContext context, ProcessedLocalTestCase[] allTestCases)
        {
            TestSuiteConfiguration testSuiteConfig = GetNodeConfiguration("/");

            yield return new TestSuiteProcessingDetails(testSuiteConfig, allTestCases, false);
        }

        protected override HierarchyOnAdditionalNodesHandling GetOnAdditionalNodesDefault()
        {
            return HierarchyOnAdditionalNodesHandling.ErrorOnOtherWithManual;
        }

        protected override HierarchyRootConfiguration GetHierarchyRootConfiguration()
        {
            // Casting Node to TestSuiteConfiguration makes that type a precondition. Any other
            // node type throws InvalidCastException here.
            return new HierarchyRootConfiguration()
            {
                TestPlan = ((TestSuiteConfiguration)_hierarchyConfiguration.Node).TestPlan,
                Id = ((TestSuiteConfiguration)_hierarchyConfiguration.Node).Id,
                TitleSearch = ((TestSuiteConfiguration)_hierarchyConfiguration.Node).TitleSearch,
                Path = ((TestSuiteConfiguration)_hierarchyConfiguration.Node).Path,
            };
        }
    }
}

/*
 * Builds a hierarchy with a single level from tags. The level's condition matches any tag made
 * from the configured tag prefix and one of the configured separators. The levels-based base task
 * applies the returned level to the test cases.
 */
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Integration.AzureDevOps.Tasks.TestCaseHierarchies
{
    public class AdoUpdateTagBasedHierarchyTask : AdoUpdateLevelsBasedHierarchyTask
    {
        public AdoUpdateTagBasedHierarchyTask(HierarchyConfiguration hierarchyConfiguration, AdoTestSuiteManager testSuiteManager)
            : base(hierarchyConfiguration, testSuiteManager)
        {
        }

        protected override List<HierarchyConfiguration.HierarchyLevelConfiguration> GetLevelConfigurations(CommandContext context)
        {
            // For example, prefix "suite" with separators ":" and "_" gives "@suite:* or
            // @suite_*".
            string tagValueCondition = string.Join(" or ", context.Settings.Configuration.Synchronization.TagPrefixSeparators
                .Select(separator => "@" + _hierarchyConfiguration.TagPrefix + separator + "*"));

            context.Tracer.LogVerbose("Tag condition for specified suites: " + tagValueCondition, null);

            var levelConfiguration = new HierarchyConfiguration.HierarchyLevelConfiguration()
            {
                Condition = tagValueCondition,
                Name = "{1}",
                OnNotMatching = HierarchyConfiguration.OnNotMatchingHandling.Error
            };
            return new List<HierarchyConfiguration.HierarchyLevelConfiguration>(1) { levelConfiguration };
        }
    }
}

/*
 * Builds a suite path for each local test case by evaluating the configured levels in order, with
 * each level adding one path segment from its conditional value. When a level does not match, its
 * OnNotMatching setting decides what happens: the case can be dropped, the path can end early, a
 * fixed name can be inserted, or the level can be left out. Cases with identical paths are
 * grouped, and the groups are yielded in path order, each mapped to a node configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Expressions;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.TestCaseHierarchies
{
    /// <summary>
    /// Creates hierarchy based on levels
    /// </summary>
    public class AdoUpdateLevelsBasedHierarchyTask : AdoUpdateTestCaseHierarchyTask
    {
        /// <summary>
        /// Constructs the task
        /// </summary>
        /// <param name="hierarchyConfiguration">Hierarchy configuration</param>
        /// <param name="testSuiteManager">Test suite manager</param>
        public AdoUpdateLevelsBasedHierarchyTask(HierarchyConfiguration hierarchyConfiguration, AdoTestSuiteManager testSuiteManager)
            : base(hierarchyConfiguration, testSuiteManager)
        {
        }

        /// <summary>
        /// Gets the hierarchy levels
        /// </summary>
        /// <param name="context">Command context</param>
        protected virtual List<HierarchyConfiguration.HierarchyLevelConfiguration> GetLevelConfigurations(CommandContext context)
        {
            // This is a virtual hook; by default the levels come straight from the hierarchy
            // configuration.
            return _hierarchyConfiguration.Levels;
        }

        /// <summary>
        /// Load test suites to be processed
        /// </summary>
        /// <param name="allTestCases">All test cases</param>
        /// <param name="context">Command context</param>
        protected override IEnumerable<TestSuiteProcessingDetails> LoadTestSuitesToBeProcessed(
            CommandContext context, ProcessedLocalTestCase[] allTestCases)
        {
            // Conditions are parsed once per level, before any test case is looked at. A Default
            // OnNotMatching is resolved by position: the first level uses Skip and later levels
            // use IgnoreLevel. So a case that fails the first level gets no suite, while a case
            // that fails a later level only loses that segment.
            var levels = GetLevelConfigurations(context)
                .Select((l, i) => (level: l,
                                   conditionalValues: LocalTestCaseExpressionParser.ParseConditionalValues<string>(l.Condition, l.Name, l.ConditionalName, context),
                                   levelIndex: i,
                                   onNotMatching: l.OnNotMatching == HierarchyConfiguration.OnNotMatchingHandling.Default
                                       ? AdoUpdateLevelsBasedHierarchyTask.GetDefaultOnNotMatching(i)
                                       : l.OnNotMatching))
                .ToArray();

            var remainingTestCases = allTestCases.ToList();
            var localContainers = new Dictionary<string, List<ProcessedLocalTestCase>>();
            // Unless DisableUnderscoreTransformation is exactly true, underscores in evaluated
            // values become spaces. For example, 'Smoke_Tests' becomes the segment 'Smoke Tests'.
            // The second argument is ignored.
            var valueTransformationFunc = _hierarchyConfiguration.DisableUnderscoreTransformation == true ? null : new Func<string, string, string>((v, n) =>
            {
                return v.Replace('_', ' ');
            });
            foreach (var testCaseSource in remainingTestCases)
            {
                bool skip = false;
                var pathParts = new List<string>();
                foreach (var (level, conditionalValues, levelIndex, onNotMatching) in levels)
                {
                    string value;
                    if (LocalTestCaseExpressions.TryEvaluateConditionalValue(testCaseSource,
                        conditionalValues, out value, valueTransformationFunc))
                    {
                        pathParts.Add(value);
                    }
                    else
                    {
                        // IgnoreLevel, and any other value not listed, adds nothing, so the loop
                        // moves on to the next level.
                        bool doNotAdd = false;
                        switch (onNotMatching)
                        {
                            case HierarchyConfiguration.OnNotMatchingHandling.Skip:
                                skip = true;
                                break;
                            // Stops at this level but keeps the case. Example: with levels Area,
                            // Feature and Priority, a case with Area 'Web' that fails Feature
                            // under DoNotAdd is placed at 'Web'. Under IgnoreLevel with Priority
                            // 'High', it would be placed at 'Web/High'.
                            case HierarchyConfiguration.OnNotMatchingHandling.DoNotAdd:
                                doNotAdd = true;
                                break;
                            // The fixed NameForNotMatching is added as it is, without the
                            // underscore transformation.
                            case HierarchyConfiguration.OnNotMatchingHandling.AddDefaultValue:
                                pathParts.Add(level.NameForNotMatching);
                                break;
                        }

                        if (skip || doNotAdd)
                        {
                            break;
                        }
                    }
                }

                if (!skip)
                {
                    // If no segment was added, the path is the empty string.
                    var path = string.Join("/", pathParts);
                    // The dictionary uses the default ordinal comparer, so paths that differ only
                    // in case form separate groups.
                    if (!localContainers.TryGetValue(path, out List<ProcessedLocalTestCase> tcs))
                    {
                        tcs = new List<ProcessedLocalTestCase>();
                        localContainers.Add(path, tcs);
                    }
                    tcs.Add(testCaseSource);
                }
            }

            // Sorting the groups with PathOrderBy makes the suite order independent of the order
            // of the test cases.
            foreach (var localContainer in localContainers.PathOrderBy(g => g.Key))
            {
                string id = localContainer.Key;
                var nodeConfiguration = GetNodeConfiguration(id);
                yield return new TestSuiteProcessingDetails(nodeConfiguration, localContainer.Value.ToArray());
            }
        }

        /// <summary>
        /// Gets the default behavior for non-matching local cases based on the level index
        /// </summary>
        /// <param name="index">Level index</param>
        internal static HierarchyConfiguration.OnNotMatchingHandling GetDefaultOnNotMatching(int index) =>
            index == 0
                ? HierarchyConfiguration.OnNotMatchingHandling.Skip
                : HierarchyConfiguration.OnNotMatchingHandling.IgnoreLevel;
    }
}

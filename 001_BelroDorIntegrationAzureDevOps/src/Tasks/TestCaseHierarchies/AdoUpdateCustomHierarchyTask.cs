/*
 * Assigns test cases to the configured hierarchy nodes in configuration order, and each case goes
 * only to the first node whose condition it satisfies. Each node yields one suite with the cases
 * it matched. Those cases are then removed, so later nodes see only what is left.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Expressions;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;

namespace BelroDor.Integration.AzureDevOps.Tasks.TestCaseHierarchies
{
    /// <summary>
    /// Creates custom hierarchy based on the conditions
    /// </summary>
    public class AdoUpdateCustomHierarchyTask : AdoUpdateTestCaseHierarchyTask
    {
        /// <summary>
        /// Constructs the task
        /// </summary>
        /// <param name="hierarchyConfiguration">Hierarchy configuration</param>
        /// <param name="testSuiteManager">Test suite manager</param>
        public AdoUpdateCustomHierarchyTask(HierarchyConfiguration hierarchyConfiguration, AdoTestSuiteManager testSuiteManager)
            : base(hierarchyConfiguration, testSuiteManager)
        {
        }

        /// <summary>
        /// Load test suites to be processed
        /// </summary>
        /// <param name="allTestCases">All test cases</param>
        /// <param name="context">Command context</param>
        protected override IEnumerable<TestSuiteProcessingDetails> LoadTestSuitesToBeProcessed(
            CommandContext context, ProcessedLocalTestCase[] allTestCases)
        {
            var remainingTestCases = allTestCases.ToList();
            foreach (var nodeConfiguration in _hierarchyConfiguration.Nodes)
            {
                // A null parsed condition matches every remaining test case, so such a node takes
                // all cases that earlier nodes did not claim.
                var condition = LocalTestCaseExpressionParser.ParseExpressionOrNull(nodeConfiguration.Condition, context);

                // ToArray fixes the matched set before the removal below. A node that matches
                // nothing still yields a suite, with an empty array.
                var testCases = remainingTestCases
                    .Where(tc => condition == null || LocalTestCaseExpressions.DoesSatisfyCondition(tc, condition, null))
                    .ToArray();

                var targetSuite = GetNodeConfiguration(nodeConfiguration.Path);
                yield return new TestSuiteProcessingDetails(targetSuite, testCases);
                // This runs only when the consumer asks for the next element. Example: node A
                // matching priority 1 followed by node B with no condition gives A the priority 1
                // cases and B all the others.
                remainingTestCases.RemoveAll(tc => testCases.Contains(tc));
            }
        }
    }
}

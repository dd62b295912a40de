/*
 * Loads the test suites of the configured test case hierarchies into the shared Azure DevOps
 * publish context. Perform takes the hierarchy names from the publish configuration. If none are
 * named and exactly one hierarchy is defined, it uses that one. For each name it builds an
 * update-hierarchy task, reads that task's processed suites and appends them to the context's
 * TestSuites. CheckTestPlan stores the first hierarchy's test plan in the context and fails the
 * run when a later hierarchy uses another plan. The static predicate holds the same fallback rule
 * as Perform.
 */
using System.Linq;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Integration.AzureDevOps.Tasks.TestCaseHierarchies;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(TaskPriority.PublishTestResultsTestSuiteLoading, OnDemandResolved = true)]
    public class AdoLoadTestSuitesForHierarchyPublishTask : AdoLoadTestSuiteForPublishTask
    {
        public AdoLoadTestSuitesForHierarchyPublishTask(AdoPublishTestResultContext publishTestResultContext,
            BelroDor.BelroDorSettings settings, IManagedWorkItemSynchronizerManager synchronizerManager,
            AdoTestSuiteManager testSuiteManager)
            : base(publishTestResultContext, settings, synchronizerManager, testSuiteManager)
        {}

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading test suites for hierarchy publish...");

            try
            {
                var hierarchyNames = context.Settings.Configuration.PublishTestResults.Hierarchies;
                // The fallback name is added to the configured collection itself. Example: no
                // hierarchy listed and exactly one hierarchy 'A' defined gives the names ['A'].
                // With two hierarchies defined and none listed, the loop runs zero times and the
                // task succeeds without loading anything.
                if (hierarchyNames.Count == 0 && // no hierarchy configured for the publish
                    context.Settings.Configuration.Hierarchies.Count == 1)
                {
                    hierarchyNames.Add(context.Settings.Configuration.Hierarchies[0].Name);
                }

                foreach (var hierarchyName in hierarchyNames)
                {
                    var task = AdoUpdateTestCaseHierarchyTask.CreateUpdateTestCaseHierarchyTask(context, hierarchyName);

                    // The suites are read before the plan check. On a plan mismatch they are
                    // dropped, but suites added for earlier hierarchies stay in the context.
                    var testSuites = task.LoadProcessedTestSuites(context, _publishTestResultContext);

                    if (!CheckTestPlan(context, hierarchyName, task.TestPlanId))
                    {
                        return TaskResult.Failed;
                    }

                    // AddRange appends, so suites loaded by earlier hierarchies or earlier tasks
                    // are kept.
                    _publishTestResultContext.TestSuites.AddRange(testSuites);

                    context.Tracer.TraceTaskDoneMessage(this, $"{testSuites.Length} suites loaded for hierarchy '{hierarchyName}'.");
                }

                return TaskResult.Success;
            }
            catch (BelroDorException ex)
            {
                // Only BelroDorException becomes a failed result. Other exception types leave
                // Perform uncaught.
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.Failed;
            }
        }

        /// <summary>
        /// The first call finds TestPlanId null and records the plan. Later calls must match it.
        /// Example: hierarchy A on plan 5 sets 5, then hierarchy B on plan 7 fails with
        /// MultiHierarchyMultiTestPlan. A plan set earlier by another task also binds the first
        /// hierarchy.
        /// </summary>
        private bool CheckTestPlan(CommandContext context, string hierarchyName, TestPlanIdentifier testPlanId)
        {
            if (_publishTestResultContext.TestPlanId != null &&
                testPlanId != _publishTestResultContext.TestPlanId)
            {
                context
                    .Tracer
                    .TraceTaskDoneWithError(
                        this,
                        ErrorCode.MultiHierarchyMultiTestPlan,
                        $"The Test Plan configured for hierarchy '{hierarchyName}' ({testPlanId}) is different from the one taken from the first hierarchy ({_publishTestResultContext.TestPlanId}). The Azure DevOps test runs cannot be linked to multiple Test Plans. Consider selecting hierarchies for publishing test results in one step that are from the same Test Plan.");

                return false;
            }
            _publishTestResultContext.TestPlanId = testPlanId;
            return true;
        }

        /// <summary>
        /// True when hierarchies are listed for publishing, or when no explicit test suite is
        /// selected and exactly one hierarchy exists. The second case is the one Perform resolves
        /// by adding that hierarchy's name.
        /// </summary>
        public static bool ShouldLoadTestSuitesForHierarchyPublishTask(CommandContext context) =>
            context.Settings.Configuration.PublishTestResults.Hierarchies.Any() ||
            (context.Settings.Configuration.PublishTestResults.TestSuite == null && // no test suite selected for the publish
             context.Settings.Configuration.Hierarchies.Count == 1);
    }
}

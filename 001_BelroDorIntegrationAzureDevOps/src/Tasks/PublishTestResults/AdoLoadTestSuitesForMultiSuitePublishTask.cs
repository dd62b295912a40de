/*
 * Loads the suites for multi-suite publishing, as set by the MultiSuitePublishTestResults
 * customization. Perform resolves the configured test plan and fails if the context already holds
 * a different plan. It then either replaces the context's suites with every suite of the plan, or
 * appends the listed suites, optionally followed by their sub-suites. Requirement-based suites of
 * the plan that are not already present go into the separate RequirementTestSuites array.
 * ContainsImplicitlyConfiguredSuites marks that suites beyond the listed ones were added. The
 * static predicate enables the task only when multi-suite publishing is on and no hierarchies are
 * listed.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(TaskPriority.PublishTestResultsTestSuiteLoading, OnDemandResolved = true)]
    public class AdoLoadTestSuitesForMultiSuitePublishTask : AdoLoadTestSuiteForPublishTask
    {
        public AdoLoadTestSuitesForMultiSuitePublishTask(AdoPublishTestResultContext publishTestResultContext,
            BelroDor.BelroDorSettings settings, IManagedWorkItemSynchronizerManager synchronizerManager,
            AdoTestSuiteManager testSuiteManager)
            : base(publishTestResultContext, settings, synchronizerManager, testSuiteManager)
        {}

        /// <summary>
        /// Opens one reader per configured suite, in order. A suite with no test plan gets the
        /// resolved plan identifier's string form prefixed with '#', so every reader is opened
        /// against an explicit plan.
        /// </summary>
        private List<ITestSuiteReader> GetTestSuitesForRead(CommandContext context, TestPlanIdentifier testPlanId, IEnumerable<TestSuiteConfiguration> suites)
        {
            var result = new List<ITestSuiteReader>();

            foreach (var suite in suites)
            {
                TestSuiteConfiguration resolvedSuite = suite;
                if (resolvedSuite.TestPlan == null)
                {
                    resolvedSuite.TestPlan = $"#{testPlanId}";
                }
                result.Add(OpenTestSuiteReader(context, resolvedSuite));
            }

            return result;
        }

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading test suites for multi-suite publish...");

            try
            {
                MultiSuitePublishTestResultsConfiguration multiSuiteOption = context.Settings.Configuration.Customizations.MultiSuitePublishTestResults;
                TestPlanIdentifier configuredTestPlanId = _testSuiteManager.ResolveTestPlanId(multiSuiteOption.TestPlan);

                // A publish can target only one test plan. A plan already stored by an earlier
                // task must equal the configured one, otherwise the task fails before loading
                // anything.
                if (_publishTestResultContext.TestPlanId != null && configuredTestPlanId != _publishTestResultContext.TestPlanId)
                {
                    context
                        .Tracer
                        .TraceTaskDoneWithError(this, ErrorCode.MultiSuiteMultiTestPlan, $"The test plan configured for multi-suite publishing ({multiSuiteOption.TestPlan}) is different from the one used already for publishing ({_publishTestResultContext.TestPlanId}).");
                    return TaskResult.Failed;
                }
                _publishTestResultContext.TestPlanId = configuredTestPlanId;

                // PublishToAllSuites ends the task early. Clear discards suites loaded by earlier
                // tasks, and the listed suites, sub-suites and requirement-based suites are all
                // skipped.
                if (multiSuiteOption.PublishToAllSuites)
                {
                    ITestSuiteReader[] allSuites = _testSuiteManager.GetTestSuites(configuredTestPlanId);
                    _publishTestResultContext.TestSuites.Clear();
                    _publishTestResultContext.TestSuites.AddRange(allSuites);
                    _publishTestResultContext.ContainsImplicitlyConfiguredSuites = true;

                    context.Tracer.TraceTaskDoneMessage(
                        this, 
                        $"All suites ({allSuites.Length}) loaded.");
                    return TaskResult.Success;
                }

                // The listed suites are appended after any suites already in the context.
                if (multiSuiteOption.Suites.Length > 0)
                {
                    List<ITestSuiteReader> suites = GetTestSuitesForRead(context, configuredTestPlanId, multiSuiteOption.Suites);
                    _publishTestResultContext.TestSuites.AddRange(suites);
                    context.Tracer.TraceTaskDoneMessage(this, $"{suites.Count} suites loaded.");
                }

                // Sub-suites are looked up for the whole current TestSuites list, including suites
                // loaded by earlier tasks, and then appended to it.
                if (multiSuiteOption.IncludeSubSuites)
                {
                    ITestSuiteReader[] subSuites = _testSuiteManager.GetSubSuitesFor(configuredTestPlanId, _publishTestResultContext.TestSuites.ToArray());
                    _publishTestResultContext.TestSuites.AddRange(subSuites);
                    _publishTestResultContext.ContainsImplicitlyConfiguredSuites = true;

                    context.Tracer.TraceTaskDoneMessage(this, $"{subSuites.Length} sub-suites loaded.");
                }

                if (multiSuiteOption.PublishToRequirementBasedTestSuites)
                {
                    ITestSuiteReader[] requirementTestSuites = _testSuiteManager.GetRequirementTestSuites(configuredTestPlanId);

                    // only test suites that are not part of the explicitly configured ones
                    var additionalRequirementTestSuites = requirementTestSuites.Where(rs => 
                        _publishTestResultContext
                            .TestSuites
                            .All(s => s.Id != rs.Id))
                        .ToArray();
                    // Requirement suites are kept apart from TestSuites. The matching task looks
                    // them up there by requirement id.
                    _publishTestResultContext.RequirementTestSuites = additionalRequirementTestSuites;
                    _publishTestResultContext.ContainsImplicitlyConfiguredSuites = true;

                    // Example: the plan has requirement suites with ids 10 and 11, and TestSuites
                    // already contains 11. RequirementTestSuites becomes [10] and the trace reads
                    // "1 additional requirement based suites loaded." With no overlap,
                    // "additional" is omitted.
                    string additional = requirementTestSuites.Length != additionalRequirementTestSuites.Length
                        ? "additional "
                        : "";
                    context.Tracer.TraceTaskDoneMessage(this, $"{_publishTestResultContext.RequirementTestSuites.Length} {additional}requirement based suites loaded.");
                }

                return TaskResult.Success;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.Failed;
            }
        }

        /// <summary>
        /// Hierarchy publishing takes precedence: any listed hierarchy disables this task even when
        /// multi-suite publishing is enabled.
        /// </summary>
        public static bool ShouldLoadTestSuitesForMultiSuitePublish(CommandContext context) =>
            context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled &&
            context.Settings.Configuration.PublishTestResults.Hierarchies.Count == 0;
    }
}

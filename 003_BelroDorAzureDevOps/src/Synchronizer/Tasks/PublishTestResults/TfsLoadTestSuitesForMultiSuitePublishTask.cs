/*
 * Fills the publish context with the suites chosen by the multi-suite publishing settings: either
 * every suite of the configured test plan, or the named suites plus, optionally, their sub-suites
 * and the plan's requirement-based suites. It reuses the base class's fields and reader opening.
 * Its predicate is the exact opposite of the single-suite loader's, so for any configuration
 * exactly one of the two predicates is true. Since a test run can link to only one test plan, it
 * refuses to continue when the context already holds a different plan id.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.PublishTestResults
{
    [BelroDorTask(2, OnDemandResolved = true)]
    public class TfsLoadTestSuitesForMultiSuitePublishTask : TfsLoadTestSuiteForPublishTask
    {
        public TfsLoadTestSuitesForMultiSuitePublishTask(PublishTestResultContext publishTestResultContext, SyncSettings settings, TestCaseManager testCaseManager) : base(publishTestResultContext, settings, testCaseManager)
        {
        }

        /// <summary>
        /// Opens one reader per configured suite name within the given plan, in the configured
        /// order.
        /// </summary>
        private List<ITestSuiteReader> GetTestSuitesForRead(SynchronizationContext context, int testPlanId, string[] suites)
        {
            var testSuitesForRead = new List<ITestSuiteReader>();
            foreach (var suite in suites)
            {
                testSuitesForRead.Add(OpenTestSuiteReader(context, new TestSuiteConfiguration { TestPlanId = testPlanId, Name = suite }));
            }

            return testSuitesForRead;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading test suites for multi-suite publish...");

            try
            {
                var config = context.Settings.Configuration.Customizations.MultiSuitePublishTestResults;

                // A plan id may already be in the context, for example set by the single-suite
                // loader. Context plan 12 with configured plan 15 quits here, while a null context
                // plan or matching ids continue.
                if (_publishTestResultContext.TestPlanId != null && config.TestPlanId != _publishTestResultContext.TestPlanId)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"The test plan configured for multi-suite publishing ({config.TestPlanId}) is different from the one used for test suite synchronization ({_publishTestResultContext.TestPlanId}). The Azure DevOps test runs cannot be linked to multiple test plans. Consider disabling publishing to the synchronized suite by specifying 'true' for the 'disablePublishingToSynchronizationSuite' setting in 'multiSuitePublishTestResults' section of the configuration file.", TraceHighlight.Error);
                    return TaskResult.FailedAndQuit;
                }

                // From here on, the configured plan is the one that every later lookup uses.
                _publishTestResultContext.TestPlanId = config.TestPlanId;
                var testPlanId = _publishTestResultContext.TestPlanId.Value;

                if (config.PublishToAllSuites)
                {
                    var allSuites = _testCaseManager.GetTestSuites(testPlanId);
                    // Clears any suite added earlier, such as the synchronized suite, and then
                    // returns at once, so the named-suite, sub-suite and requirement options are
                    // ignored in this mode.
                    _publishTestResultContext.TestSuites.Clear();
                    _publishTestResultContext.TestSuites.AddRange(allSuites);
                    context.Tracer.TraceTaskDoneMessage(this, $"All suites ({allSuites.Length}) loaded.", TraceHighlight.Success);
                    return TaskResult.Completed;
                }

                if (config.Suites != null && config.Suites.Length > 0)
                {
                    var testSuitesForRead = GetTestSuitesForRead(context, testPlanId, config.Suites);
                    _publishTestResultContext.TestSuites.AddRange(testSuitesForRead);
                    context.Tracer.TraceTaskDoneMessage(this, $"{testSuitesForRead.Count} suites loaded.", TraceHighlight.Success);
                }

                if (config.IncludeSubSuites)
                {
                    // Runs after the named suites were appended, so sub-suites are looked up for
                    // every suite now in the list, including any that were added before this task
                    // ran.
                    var subSuites = _testCaseManager.GetSubSuitesFor(testPlanId, _publishTestResultContext.TestSuites.ToArray());
                    _publishTestResultContext.TestSuites.AddRange(subSuites);
                    context.Tracer.TraceTaskDoneMessage(this, $"{subSuites.Length} sub-suites loaded.", TraceHighlight.Success);

                }

                if (config.PublishToRequirementBasedTestSuites)
                {
                    // Requirement-based suites go into their own property instead of TestSuites,
                    // so the test point loader does not read points from them.
                    _publishTestResultContext.RequirementTestSuites = _testCaseManager.GetRequirementTestSuites(testPlanId);
                    context.Tracer.TraceTaskDoneMessage(this, $"{_publishTestResultContext.RequirementTestSuites.Length} requirement based suites loaded.", TraceHighlight.Success);
                }

                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }
        }

        public static bool ShouldLoadTestSuitesForMultiSuitePublish(SynchronizationContext context)
        {
            return context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled;
        }
    }
}

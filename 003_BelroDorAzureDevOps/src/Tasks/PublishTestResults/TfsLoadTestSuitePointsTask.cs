/*
 * Two on-demand resolved level-2 tasks for publishing test results. One loads the suites to
 * publish to, following the multi-suite settings, into the shared publish context. The other
 * gathers test points for the configured test configuration from each suite in that context,
 * skipping suites that yield none. Both trace progress and turn a BelroDorException into
 * FailedAndQuit. Each also offers a static check on the context that says whether the task is
 * needed.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(2, OnDemandResolved = true)]
    public class TfsLoadTestSuitePointsTask : BelroDorTaskBase
    {
        private readonly TestCaseManager _testCaseManager;
        private readonly PublishTestResultContext _publishTestResultContext;

        public TfsLoadTestSuitePointsTask(PublishTestResultContext publishTestResultContext, TestCaseManager testCaseManager)
        {
            _publishTestResultContext = publishTestResultContext;
            _testCaseManager = testCaseManager;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            var testConfiguration = this._publishTestResultContext.Configuration;
            context.Tracer.TraceTaskStartMessage(this, $"Loading test points for configuration '{testConfiguration}'...", TraceHighlight.Namespace);
            try
            {
                TestPointDetails[] testPoints;
                foreach (var testSuiteReader in _publishTestResultContext.TestSuites)
                {
                    testPoints = testSuiteReader.GetTestPoints(testConfiguration);
                    // A suite with no points is checked against the server's test case count; a
                    // nonzero count means cases exist without this configuration, so only a
                    // warning is traced and nothing is added.
                    if (testPoints.Length == 0 && this._testCaseManager.LoadTestSuiteTestCaseCount(testSuiteReader.TestPlanId, ((WorkItemIdentifier)testSuiteReader.Id).GetExistingNumericId()) > 0)
                    {
                        context.Tracer.TraceTaskDoneMessage(this, $"Warning: Test suite #{testSuiteReader.Id} '{testSuiteReader.Title}' loaded with {testSuiteReader.TestCaseCount} test cases but no test points found for configuration '{testConfiguration}'. Is the configuration assigned to the test suite?", TraceHighlight.Exception);
                    }
                    else if (testSuiteReader.TestCaseCount == 0)
                    {
                        // Reached when points were found or the server count is zero; a zero
                        // TestCaseCount on the reader still skips the suite, even if points came
                        // back.
                        context.Tracer.TraceTaskDoneMessage(this, $"Warning: Test suite #{testSuiteReader.Id} '{testSuiteReader.Title}' contains 0 test cases. Have you synchronized the scenarios with push before?", TraceHighlight.Exception);
                    }
                    else
                        _publishTestResultContext.TestPoints.AddRange(testPoints);
                }
                // Fails only when there were suites but no point at all was gathered; with no
                // suites the task completes with a count of zero. Points already in the context
                // before this run count too, since they are appended to.
                if (_publishTestResultContext.TestSuites.Any() && _publishTestResultContext.TestPoints.Count == 0)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Error: None of the configured test suites contain any test point for configuration '{testConfiguration}'.", TraceHighlight.Error);
                    return TaskResult.FailedAndQuit;
                }
                context.Tracer.TraceTaskDoneMessage(this, $"{this._publishTestResultContext.TestPoints.Count} test points loaded.");
                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                // Only BelroDorException is caught here; any other exception propagates out of
                // Perform.
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// Its signature fits the Condition delegate of OnDemandResolvedTask; it returns true only
        /// when a publish context exists and holds at least one suite.
        /// </summary>
        public static bool ShouldLoadTestSuitePoints(SynchronizationContext context)
        {
            if (context.PublishTestResultContext == null)
                return false;
            return context.PublishTestResultContext.TestSuites.Any();
        }
    }
    
    [BelroDorTask(2, OnDemandResolved = true)]
    public class TfsLoadTestSuitesForMultiSuitePublishTask : TfsLoadTestSuiteForPublishTask
    {
        public TfsLoadTestSuitesForMultiSuitePublishTask(PublishTestResultContext publishTestResultContext, SyncSettings settings, TestCaseManager testCaseManager)
            : base(publishTestResultContext, settings, testCaseManager)
        {
        }

        /// <summary>
        /// Opens one reader per configured suite name within the given plan, in the order of the
        /// names, through the inherited OpenTestSuiteReader.
        /// </summary>
        private System.Collections.Generic.List<ITestSuiteReader> GetTestSuitesForRead(SynchronizationContext context, int testPlanId, string[] suites)
        {
            var list = new System.Collections.Generic.List<ITestSuiteReader>();
            foreach (var name in suites)
                list.Add(OpenTestSuiteReader(context, new TestSuiteConfiguration()
                {
                    TestPlanId = new int?(testPlanId),
                    Name = name
                }));
            return list;
        }
        
        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading test suites for multi-suite publish...", TraceHighlight.Namespace);
            try
            {
                var configuration = context.Settings.Configuration.Customizations.MultiSuitePublishTestResults;
                int testPlanId;
                // When the context already has a plan, a different configured plan is an error,
                // because one test run cannot be linked to several plans.
                if (_publishTestResultContext.TestPlanId.HasValue)
                {
                    if (configuration.TestPlanId != _publishTestResultContext.TestPlanId.Value)
                    {
                        context.Tracer.TraceTaskDoneMessage(this, $"The test plan configured for multi-suite publishing ({configuration.TestPlanId}) is different from the one used for test suite synchronization ({_publishTestResultContext.TestPlanId}). The Azure DevOps test runs cannot be linked to multiple test plans. Consider disabling publishing to the synchronized suite by specifying 'true' for the 'disablePublishingToSynchronizationSuite' setting in 'multiSuitePublishTestResults' section of the configuration file.", TraceHighlight.Error);
                        return TaskResult.FailedAndQuit;
                    }
                }
                // The configured plan then overwrites the context plan, whether it was unset or
                // already equal.
                _publishTestResultContext.TestPlanId = new int?(configuration.TestPlanId);
                testPlanId = _publishTestResultContext.TestPlanId.Value;
                // Publishing to all suites replaces any suites already in the context and returns
                // early, so the sub-suite and requirement-based options are not applied.
                if (configuration.PublishToAllSuites)
                {
                    ITestSuiteReader[] testSuites = _testCaseManager.GetTestSuites(testPlanId);
                    _publishTestResultContext.TestSuites.Clear();
                    _publishTestResultContext.TestSuites.AddRange(testSuites);
                    context.Tracer.TraceTaskDoneMessage(this, $"All suites ({testSuites.Length}) loaded.");
                    return TaskResult.Completed;
                }
                // Named suites are appended to those already in the context; a null or empty list
                // adds nothing.
                if (configuration.Suites != null && configuration.Suites.Length != 0)
                {
                    var list = GetTestSuitesForRead(context, testPlanId, configuration.Suites);
                    _publishTestResultContext.TestSuites.AddRange(list);
                    context.Tracer.TraceTaskDoneMessage(this, $"{list.Count} suites loaded.");
                }
                if (configuration.IncludeSubSuites)
                {
                    // Sub-suites are looked up for every suite in the context at this point, both
                    // those present before this task and those just added by name.
                    ITestSuiteReader[] subSuitesFor = _testCaseManager.GetSubSuitesFor(testPlanId, _publishTestResultContext.TestSuites.ToArray());
                    _publishTestResultContext.TestSuites.AddRange(subSuitesFor);
                    context.Tracer.TraceTaskDoneMessage(this, $"{subSuitesFor.Length} sub-suites loaded.");
                }
                if (configuration.PublishToRequirementBasedTestSuites)
                {
                    ITestSuiteReader[] requirementTestSuites = _testCaseManager.GetRequirementTestSuites(testPlanId);
                    // Requirement-based suites whose id matches a suite already in the context are
                    // dropped; for example, 5 found with 2 already present leaves 3, and the trace
                    // then reads "3 additional".
                    ITestSuiteReader[] newRequirementTestSuites = requirementTestSuites
                        .Where(rs => this._publishTestResultContext.TestSuites.All(s => (WorkItemIdentifier)s.Id != (WorkItemIdentifier)rs.Id))
                        .ToArray();
                    // They are stored apart from TestSuites, so the points task, which reads only
                    // TestSuites, does not load points from them.
                    _publishTestResultContext.RequirementTestSuites = newRequirementTestSuites;
                    string additionalLabel = requirementTestSuites.Length != newRequirementTestSuites.Length ? "additional " : "";
                    context.Tracer.TraceTaskDoneMessage(this, $"{_publishTestResultContext.RequirementTestSuites.Length} {additionalLabel}requirement based suites loaded.");
                }
                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }
        }
        
        /// <summary>
        /// Reads only the Enabled flag of the multi-suite settings; the other options are consulted
        /// inside Perform.
        /// </summary>
        public static bool ShouldLoadTestSuitesForMultiSuitePublish(SynchronizationContext context)
        {
            return context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled;
        }
    }

}

/*
 * Extends the common matching of a local test case to its test result with Azure DevOps
 * multi-suite behaviour. Synchronize first runs an optional step that adds test points from
 * requirement-based suites linked to the test case. It then runs the base matching. In multi-suite
 * mode without hierarchies, it finally traces the suites the result will go to. Both extra steps
 * read the shared context through AdoPublishTestResultContext. They rely on the suites and
 * RequirementTestSuites filled in by the multi-suite loading task.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Integration.TestExecution;
using BelroDor.Tasks.LocalArtifactProcessing;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Analyzing;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(TaskPriority.PublishTestResultsArtifactMatching)]
    public class AdoMatchLocalTestCaseToTestResultTask : BelroDor.Tasks.PublishTestResults.MatchLocalTestCaseToTestResultTask
    {
        public AdoMatchLocalTestCaseToTestResultTask(
            ArtifactSyncContext artifactSyncContext, 
            TestCaseIdentifier testCaseId, string tagPrefix,
            ILocalTestCaseTaskFactory localTestCaseTaskFactory, 
            AdoPublishTestResultContext publishTestResultContext, 
            TagServices tagServices, 
            LocalArtifactAnalyzerProvider localArtifactAnalyzerProvider, 
            TestResultMatcherService testResultMatcherService)
            : base(artifactSyncContext, testCaseId, tagPrefix, localTestCaseTaskFactory, publishTestResultContext, tagServices, localArtifactAnalyzerProvider, testResultMatcherService)
        {}

        /// <summary>
        /// Casts on every access. It throws InvalidOperationException when the shared context is
        /// not the Azure DevOps one.
        /// </summary>
        AdoPublishTestResultContext AdoPublishTestResultContext => _publishTestResultContext.AsAdoContext();

        protected override void Synchronize(CommandContext context)
        {
            // This runs before base.Synchronize, so the extra requirement-suite test points are
            // already in the context's TestPoints when the base step runs. The conditions mirror
            // those under which the multi-suite loader fills RequirementTestSuites.
            if (context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled && 
                context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.PublishToRequirementBasedTestSuites &&
                !context.Settings.Configuration.PublishTestResults.Hierarchies.Any())
            {
                OnPublishToRequirementTestSuiteMatching(context);
            }

            base.Synchronize(context);

            if (context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled &&
                !context.Settings.Configuration.PublishTestResults.Hierarchies.Any()) // just when publishing by suites
            {
                OnMultiSuitePublishTestResultsMatched(context);
            }
        }

        void OnMultiSuitePublishTestResultsMatched(CommandContext context)
        {
            // For each test point of this test case, the suite is looked up by numeric id, first
            // in TestSuites and then in RequirementTestSuites. Points whose suite is in neither
            // list are dropped.
            var includedSuites = _publishTestResultContext.TestPoints
                .Where(tp => tp.TestCaseIdentifier.Equals(_testCaseId))
                .Select(tp => AdoPublishTestResultContext.TestSuites.FirstOrDefault(s => s.Id.GetExistingNumericId() == tp.AsAdo().TestSuiteId) ??
                              AdoPublishTestResultContext.RequirementTestSuites.FirstOrDefault(s => s.Id.GetExistingNumericId() == tp.AsAdo().TestSuiteId))
                .Where(s => s != null);

            // The lazy query is evaluated here, once, while building the message.
            context.Tracer.TraceTaskMessage(this, "Publishing to suites: " + string.Join(", ", includedSuites.Select(s => s.Title)));
        }

        /// <summary>
        /// For each work-item link tag on the artifact, finds the requirement suite whose
        /// RequirementId equals the linked item's numeric id. If that suite has a point for this
        /// test case, the point is added to the shared TestPoints. Example: links to items 100 and
        /// 200, where only 100 has a requirement suite and it contains the test case. One point is
        /// added and one "could not find" message is traced for 200.
        /// </summary>
        void OnPublishToRequirementTestSuiteMatching(CommandContext context)
        {
            IEnumerable<ResourceLinkSpecification> resourceLinkSpecifications = context.Settings.ResourceLinkSpecifications;

            string[] selectedTagPrefixes = context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.LinkTagPrefixes;
            // A null or empty LinkTagPrefixes keeps every resource link specification.
            if (selectedTagPrefixes != null && selectedTagPrefixes.Length > 0)
            {
                resourceLinkSpecifications = resourceLinkSpecifications.Where(lp => selectedTagPrefixes.Contains(lp.Prefix));
            }

            LinkData[] relatedWorkItemTags = _tagServices.GetLinkData(ArtifactSyncContext, resourceLinkSpecifications);
            
            foreach (var link in relatedWorkItemTags)
            {
                ITestSuiteReader matchedSuite = AdoPublishTestResultContext
                    .RequirementTestSuites
                    .FirstOrDefault(s => s.RequirementId == link.WorkItemIdentifier.GetExistingNumericId());
                if (matchedSuite == null)
                {
                    context.Tracer.TraceTaskMessage(this, $"Could not find a requirement based test suite for the linked work item: {link.WorkItemIdentifier}");
                    continue;
                }

                // The suite's points are read for the context's test run Configuration, and only
                // the one for this test case is used.
                TestPointDetails testCaseTestPoint = matchedSuite.GetTestPoints(AdoPublishTestResultContext.Configuration)
                    .FirstOrDefault(tp => tp.TestCaseIdentifier.Equals(_testCaseId));

                if (testCaseTestPoint == null)
                {
                    context.Tracer.TraceTaskMessage(this, $"The test case is not included in the related requirement based suite: '{matchedSuite.Title}' (#{matchedSuite.Id})");
                    continue;
                }

                context.Tracer.LogVerbose($"The test result will be also published to requirement based suite: '{matchedSuite.Title}' (#{matchedSuite.Id})");
                _publishTestResultContext.TestPoints.Add(testCaseTestPoint);
            }
        }
    }
}

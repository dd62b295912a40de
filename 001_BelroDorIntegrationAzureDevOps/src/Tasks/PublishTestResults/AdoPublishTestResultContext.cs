/*
 * Holds the Azure DevOps state shared by the publish tasks: loaded suites, requirement-based
 * suites, test plan, test run configuration, pipeline references and source test run settings. The
 * loader tasks fill it and the matching task reads it. AsAdoContext turns the common context
 * interface into this type.
 */
using System;
using System.Collections.Generic;
using BelroDor.PublishTestResults;
using BelroDor.Integration.AzureDevOps.TestRuns;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    public class AdoPublishTestResultContext : BelroDor.Tasks.PublishTestResults.PublishTestResultContext
    {
        /// <summary>
        /// Starts empty, so loaders can AddRange directly. RequirementTestSuites has no initializer
        /// and stays null until the multi-suite loader assigns it.
        /// </summary>
        public List<ITestSuiteReader> TestSuites { get; set; } = new List<ITestSuiteReader>();
        public BuildPipelineReferenceConfiguration BuildPipelineReference { get; set; } = new BuildPipelineReferenceConfiguration();
        public ReleasePipelineReferenceConfiguration ReleasePipelineReference { get; set; } = new ReleasePipelineReferenceConfiguration();


        public AdoPublishTestResultContext(ICommandContext context, BelroDor.Integration.FieldUpdaters.IValuePlaceholderResolver valuePlaceholderResolver)
            : base(context, valuePlaceholderResolver)
        {}

        public TestRunConfiguration Configuration { get; set; }

        /// <summary>
        /// Null means no plan is fixed yet. The first loader stores it, and later loaders fail on a
        /// different plan.
        /// </summary>
        public TestPlanIdentifier TestPlanId { get; set; }

        public ITestSuiteReader[] RequirementTestSuites { get; set; }
        
        public int? SourceTestRunId { get; set; }
        
        public bool DisableSourceTestRun { get; set; }
        
        /// <summary>
        /// Set by the multi-suite loader when all-suites, sub-suite or requirement-suite loading
        /// added suites beyond the listed ones.
        /// </summary>
        public bool ContainsImplicitlyConfiguredSuites { get; set; }
    }

    public static class PublishTestResultContextExtensions
    {
        /// <summary>
        /// Throws InvalidOperationException instead of returning null when the context is of
        /// another type.
        /// </summary>
        public static AdoPublishTestResultContext AsAdoContext(this BelroDor.PublishTestResults.IPublishTestResultContext context)
        {
            if (!(context is AdoPublishTestResultContext adoPublishTestResultContext))
            {
                throw new InvalidOperationException("The publish test results context is not an AdoPublishTestResultContext.");
            }
            return adoPublishTestResultContext;
        }
    }
}

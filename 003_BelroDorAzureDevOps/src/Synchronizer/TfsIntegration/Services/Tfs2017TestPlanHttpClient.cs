/*
 * Implements ITestPlanHttpClient on top of the older TestManagementHttpClient, so callers that use
 * the test-plan model types can work through the legacy test-management API. Each supported call
 * blocks on the legacy async request with .Result and then passes the result to the private To...
 * helpers. Those helpers rebuild suites, suite references and configurations as the newer model
 * types. Legacy references carry ids as strings, which the helpers parse into integers or Guids.
 * Updating a suite and fetching a plan by id are not supported and throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using TestManagementHttpClient = Microsoft.TeamFoundation.TestManagement.WebApi.TestManagementHttpClient;
using SuiteCreateModel = Microsoft.TeamFoundation.TestManagement.WebApi.SuiteCreateModel;
using ShallowReference = Microsoft.TeamFoundation.TestManagement.WebApi.ShallowReference;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    /// <summary>
    /// A specialized version of the TestPlanHttpClient that shims old API with new API.
    /// </summary>
    public class Tfs2017TestPlanHttpClient : ITestPlanHttpClient
    {
        /// <summary>
        /// The legacy client that every supported operation is routed through; protected, so
        /// subclasses can reach it as well.
        /// </summary>
        protected readonly TestManagementHttpClient _testManagementHttpClient;

        public Tfs2017TestPlanHttpClient(VssConnection vssConnection)
            : this (vssConnection.GetClient<TestManagementHttpClient>())
        {
        }

        public Tfs2017TestPlanHttpClient(TestManagementHttpClient testManagementHttpClient)
        {
            _testManagementHttpClient = testManagementHttpClient;
        }

        public TestSuite CreateTestSuite(TestSuiteCreateParams testSuite, string teamProjectName, int testPlanId)
        {
            // A RequirementId of 0 means the suite has no requirement, so null is sent instead of
            // an array. For example, RequirementId 42 sends [42].
            var requirementIds = testSuite.RequirementId == 0 ? null : new[] { testSuite.RequirementId };
            // The suite type is sent by its enum name, and ToTestSuite later turns that name back
            // into the enum with Enum.Parse.
            var suiteCreateModel = new SuiteCreateModel(testSuite.SuiteType.ToString(), testSuite.Name, "", requirementIds);
            // ParentSuite must be set: a null parent throws here, before any request is sent.
            var parentId = testSuite.ParentSuite.Id;

            // The legacy create call returns a list. Only its first suite is converted, and an
            // empty list gives null through ToTestSuite.
            var result = _testManagementHttpClient.CreateTestSuiteAsync(suiteCreateModel, teamProjectName, testPlanId, parentId).Result;
            return ToTestSuite(result.FirstOrDefault());
        }

        public TestSuite UpdateTestSuite(TestSuiteUpdateParams testSuite, string teamProjectName, int testPlanId, int suiteId)
        {
            // The legacy client offers no suite update through this shim, so callers get an
            // exception instead of a silent no-op.
            throw new NotSupportedException();
        }

        public List<TestPlan> GetTestPlans(string teamProjectName, bool? filterActivePlans = null)
        {
            // Only Id, Name and RootSuite are copied; every other TestPlan property keeps its
            // default value.
            return _testManagementHttpClient.GetPlansAsync(teamProjectName, filterActivePlans: filterActivePlans).Result
                .Select(lr => new TestPlan()
                              {
                                  Id = lr.Id,
                                  Name = lr.Name,
                                  RootSuite = ToSuiteReference(lr.RootSuite),
                              }).ToList();
        }

        /// <summary>
        /// A null reference maps to null. A non-numeric Id makes Int32.Parse throw FormatException.
        /// </summary>
        private TestSuiteReference ToSuiteReference(ShallowReference legacyResult)
        {
            if (legacyResult == null)
                return null;

            return new TestSuiteReference()
                   {
                       Id = Int32.Parse(legacyResult.Id),
                       Name = legacyResult.Name,
                   };
        }

        public TestPlan GetPlanById(string teamProjectName, int planId)
        {
            // Plan lookup by id is not available through the legacy client here; GetTestPlans is
            // the only way to read plans.
            throw new NotSupportedException();
        }

        public List<TestSuite> GetTestSuitesForPlan(string teamProjectName, int planId)
        {
            // Each legacy suite goes through ToTestSuite, so one unparsable suite makes the whole
            // list call throw.
            return _testManagementHttpClient.GetTestSuitesForPlanAsync(teamProjectName, planId).Result
                .Select(ToTestSuite).ToList();
        }

        public TestSuite GetTestSuiteById(string teamProjectName, int planId, int suiteId)
        {
            var legacyResult = _testManagementHttpClient.GetTestSuiteByIdAsync(teamProjectName, planId, suiteId).Result;
            return ToTestSuite(legacyResult);
        }

        /// <summary>
        /// Maps a legacy suite field by field, with null input giving null.
        /// </summary>
        private TestSuite ToTestSuite(global::Microsoft.TeamFoundation.TestManagement.WebApi.TestSuite legacyResult)
        {
            if (legacyResult == null)
                return null;

            // Project and Plan must be non-null, the project id must parse as a Guid, the plan id
            // as an integer, and SuiteType must exactly match a TestSuiteType member name, or this
            // throws. Parent goes through ToSuiteReference, so a suite with no parent keeps
            // ParentSuite null.
            return new TestSuite()
                   {
                       Id = legacyResult.Id,
                       Project = new TeamProjectReference()
                                 {
                                     Name = legacyResult.Project.Name,
                                     Id = Guid.Parse(legacyResult.Project.Id),
                                 },
                       Name = legacyResult.Name,
                       Plan = new TestPlanReference()
                              {
                                  Id = Int32.Parse(legacyResult.Plan.Id),
                                  Name = legacyResult.Plan.Name,
                              },
                       SuiteType = (TestSuiteType) Enum.Parse(typeof(TestSuiteType), legacyResult.SuiteType),
                       ParentSuite = ToSuiteReference(legacyResult.Parent),
                       RequirementId = legacyResult.RequirementId,
                   };
        }

        public TestConfiguration GetTestConfigurationById(string teamProjectName, int configurationId)
        {
            var legacyResult = _testManagementHttpClient.GetTestConfigurationByIdAsync(teamProjectName, configurationId).Result;
            return ToTestConfiguration(legacyResult);
        }

        public List<TestConfiguration> GetTestConfigurations(string teamProjectName)
        {
            return _testManagementHttpClient.GetTestConfigurationsAsync(teamProjectName).Result
                .Select(ToTestConfiguration).ToList();
        }

        /// <summary>
        /// Copies only Id and Name. Unlike the suite converters there is no null check, so a null
        /// legacy configuration throws.
        /// </summary>
        private static TestConfiguration ToTestConfiguration(global::Microsoft.TeamFoundation.TestManagement.WebApi.TestConfiguration legacyResult)
        {
            return new TestConfiguration()
                   {
                       Id = legacyResult.Id,
                       Name = legacyResult.Name,
                   };
        }
    }
}

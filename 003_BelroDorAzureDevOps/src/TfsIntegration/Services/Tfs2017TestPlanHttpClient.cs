/*
 * Adapts the older test-management REST client to the newer test-plan types, so callers of
 * ITestPlanHttpClient can work against a TFS 2017-era server. Each public method makes one
 * blocking call on the wrapped client and converts the result through the private To* mappers,
 * which copy only identifiers, names and the few fields shown. Suite and plan references arrive
 * with string ids and are parsed into ints or Guids on the way through. Update, plan-by-id and
 * clone-status lookups throw NotSupportedException, so callers must not depend on them with this
 * adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using SuiteCreateModel = Microsoft.TeamFoundation.TestManagement.WebApi.SuiteCreateModel;
using TestConfiguration = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestConfiguration;
using TestPlan = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestPlan;
using TestSuite = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestSuite;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public class Tfs2017TestPlanHttpClient : ITestPlanHttpClient
    {
        /// <summary>
        /// Protected so derived adapters can issue further calls on the same legacy client.
        /// </summary>
        protected readonly TestManagementHttpClient _testManagementHttpClient;

        public Tfs2017TestPlanHttpClient(VssConnection vssConnection) : this(vssConnection.GetClient<TestManagementHttpClient>())
        {
        }

        public Tfs2017TestPlanHttpClient(TestManagementHttpClient testManagementHttpClient)
        {
            _testManagementHttpClient = testManagementHttpClient;
        }

        public TestSuite CreateTestSuite(TestSuiteCreateParams testSuite, string teamProjectName, int testPlanId)
        {
            // A RequirementId of 0 means the suite has no linked requirement, so null is sent
            // instead of an array; 42 becomes [42].
            var requirementIds = testSuite.RequirementId == 0 ? null : new[] {testSuite.RequirementId};
            // The suite type travels as its enum name, and the query argument is left empty.
            var suiteCreateModel =
                new SuiteCreateModel(testSuite.SuiteType.ToString(), testSuite.Name, "", requirementIds);
            var parentSuiteId = testSuite.ParentSuite.Id;
            // .Result blocks until the server answers; a failed request surfaces as an
            // AggregateException rather than the inner exception.
            var listTestSuites = _testManagementHttpClient.CreateTestSuiteAsync(suiteCreateModel, teamProjectName, testPlanId, parentSuiteId)
                .Result;
            // The legacy call returns a list, but only its first suite is converted; an empty list
            // yields null.
            return ToTestSuite(listTestSuites.FirstOrDefault());
        }

        public TestSuite UpdateTestSuite(TestSuiteUpdateParams testSuite, string teamProjectName, int testPlanId, int suiteId)
        {
            throw new NotSupportedException();
        }

        public List<TestPlan> GetTestPlans(string teamProjectName, bool? filterActivePlans = null)
        {
            // Only Id, Name and RootSuite are copied, so every other TestPlan property keeps its
            // default.
            return _testManagementHttpClient.GetPlansAsync(teamProjectName, filterActivePlans: filterActivePlans)
                  .Result.Select(lr => new TestPlan
                  {
                      Id = lr.Id,
                      Name = lr.Name,
                      RootSuite = ToSuiteReference(lr.RootSuite)
                  })
                  .ToList();
        }

        /// <summary>
        /// Legacy references carry string ids; "17" becomes 17, a non-numeric id throws
        /// FormatException, and a null reference maps to null.
        /// </summary>
        private TestSuiteReference ToSuiteReference(ShallowReference legacyResult)
        {
            if (legacyResult == null)
            {
                return null;
            }

            return new TestSuiteReference
            {
                Id = int.Parse(legacyResult.Id),
                Name = legacyResult.Name
            };
        }

        public TestPlan GetPlanById(string teamProjectName, int planId)
        {
            throw new NotSupportedException();
        }

        public List<TestSuite> GetTestSuitesForPlan(string teamProjectName, int planId)
        {
            return _testManagementHttpClient.GetTestSuitesForPlanAsync(teamProjectName, planId)
                .Result.Select(ToTestSuite)
                .ToList();
        }

        public TestSuite GetTestSuiteById(string teamProjectName, int planId, int suiteId)
        {
            var legacySuite = _testManagementHttpClient.GetTestSuiteByIdAsync(teamProjectName, planId, suiteId)
                .Result;
            return ToTestSuite(legacySuite);
        }

        /// <summary>
        /// Project and Plan are dereferenced without checks, so both must be present on the legacy
        /// suite. The project id must be a Guid string, and SuiteType must match a TestSuiteType
        /// name exactly, or Enum.Parse throws ArgumentException.
        /// </summary>
        private TestSuite ToTestSuite(Microsoft.TeamFoundation.TestManagement.WebApi.TestSuite legacyResult)
        {
            if (legacyResult == null)
            {
                return null;
            }

            return new TestSuite
            {
                Id = legacyResult.Id,
                Project = new Microsoft.TeamFoundation.Core.WebApi.TeamProjectReference
                {
                    Name = legacyResult.Project.Name,
                    Id = Guid.Parse(legacyResult.Project.Id)
                },
                Name = legacyResult.Name,
                Plan = new TestPlanReference
                {
                    Id = int.Parse(legacyResult.Plan.Id),
                    Name = legacyResult.Plan.Name
                },
                SuiteType = (TestSuiteType) Enum.Parse(typeof(TestSuiteType), legacyResult.SuiteType),
                ParentSuite = ToSuiteReference(legacyResult.Parent),
                RequirementId = legacyResult.RequirementId
            };
        }

        public TestConfiguration GetTestConfigurationById(string teamProjectName, int configurationId)
        {
            return ToTestConfiguration(_testManagementHttpClient.GetTestConfigurationByIdAsync(teamProjectName, configurationId)
                .Result);
        }

        public List<TestConfiguration> GetTestConfigurations(string teamProjectName)
        {
            return _testManagementHttpClient.GetTestConfigurationsAsync(teamProjectName)
                .Result.Select(ToTestConfiguration)
                .ToList();
        }

        public CloneTestPlanOperationInformation GetCloneInformation(string teamProjectName, int cloneOpId)
        {
            throw new NotSupportedException();
        }

        public CloneTestCaseOperationInformation GetTestCaseCloneInformation(string teamProjectName, int cloneOpId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copies only Id and Name; a null legacy configuration throws here.
        /// </summary>
        private static TestConfiguration ToTestConfiguration(Microsoft.TeamFoundation.TestManagement.WebApi.TestConfiguration legacyResult)
        {
            return new TestConfiguration
            {
                Id = legacyResult.Id,
                Name = legacyResult.Name
            };
        }
    }
}

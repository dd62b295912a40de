/*
 * Implements ITestPlanHttpClient on top of the older TestManagementHttpClient, converting its test
 * plan, suite and configuration types into the TestPlanning types the interface uses. Every server
 * call blocks on the task's Result, and private converters map the older objects field by field,
 * parsing their string IDs into numbers and GUIDs. Only some fields are copied, so other
 * properties of the returned objects keep their defaults. Suite updates and clone-information
 * lookups are not supported and throw.
 */
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.Build.WebApi;
using ShallowReference = Microsoft.TeamFoundation.TestManagement.WebApi.ShallowReference;
using TestSuite = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestSuite;
using TestSuiteReference = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestSuiteReference;
using TestPlan = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestPlan;
using TestPlanReference = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestPlanReference;
using TestConfiguration = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestConfiguration;
using Microsoft.TeamFoundation.Core.WebApi;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public class Tfs2017TestPlanHttpClient : ITestPlanHttpClient
    {
        /// <summary>
        /// Protected so that subclasses can reach the same underlying client.
        /// </summary>
        protected readonly TestManagementHttpClient _testManagementHttpClient;

        /// <summary>
        /// Takes the underlying client from the connection and hands it to the other constructor.
        /// </summary>
        public Tfs2017TestPlanHttpClient(VssConnection vssConnection) : this(vssConnection.GetClient<TestManagementHttpClient>())
        {
        }

        public Tfs2017TestPlanHttpClient(TestManagementHttpClient testManagementHttpClient)
        {
            _testManagementHttpClient = testManagementHttpClient;
        }

        public TestSuite CreateTestSuite(TestSuiteCreateParams testSuite, string teamProjectName, int testPlanId)
        {
            // A requirement ID of 0 means no requirement, so null is sent instead of a one-element
            // array.
            int[] requirementIds = testSuite.RequirementId == 0 ? null : new int[] { testSuite.RequirementId };
            var suiteCreateParams = new SuiteCreateModel(testSuite.SuiteType.ToString(), testSuite.Name, testSuite.QueryString ?? "", requirementIds);
            // ParentSuite must be set, since its ID is read without a null check; the suite type
            // enum is sent as its name, and a null query string is sent as empty.
            var createdSuites = _testManagementHttpClient.CreateTestSuiteAsync(suiteCreateParams, teamProjectName, testPlanId, testSuite.ParentSuite.Id).Result;
            // The call returns a list, and only its first suite is converted; an empty list gives
            // null.
            return ToTestSuite(createdSuites.FirstOrDefault());
        }

        public Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestSuite UpdateTestSuite(TestSuiteUpdateParams testSuite, string teamProjectName, int testPlanId, int suiteId)
        {
            // Always throws NotSupportedException; the same applies to both clone-information
            // methods below.
            throw new NotSupportedException();
        }

        public List<TestPlan> GetTestPlans(string teamProjectName, bool? filterActivePlans = null)
        {
            // Each plan carries only its ID, name and root suite reference; the project and other
            // fields are left unset.
            return _testManagementHttpClient.GetPlansAsync(teamProjectName, filterActivePlans: filterActivePlans).Result.Select(lr => new TestPlan { Id = lr.Id, Name = lr.Name, RootSuite = ToSuiteReference(lr.RootSuite) }).ToList();
        }

        private TestSuiteReference ToSuiteReference(ShallowReference legacyResult)
        {
            if (legacyResult == null)
            {
                return null;
            }

            // The older reference stores its ID as a string, so a non-numeric ID throws
            // FormatException.
            return new TestSuiteReference { Id = int.Parse(legacyResult.Id), Name = legacyResult.Name };
        }

        public TestPlan GetPlanById(string teamProjectName, int planId)
        {
            var apiResult = _testManagementHttpClient.GetPlanByIdAsync(teamProjectName, planId).Result;
            return ToTestPlan(apiResult);
        }

        private TestPlan ToTestPlan(Microsoft.TeamFoundation.TestManagement.WebApi.TestPlan legacyResult)
        {
            var result = new TestPlan { Id = legacyResult.Id };
            // Unlike ToTestSuite this has no null checks, so a null plan, project or root suite
            // throws, and a project ID that is not a GUID fails in Guid.Parse.
            result.Project = new TeamProjectReference { Name = legacyResult.Project.Name, Id = Guid.Parse(legacyResult.Project.Id) };
            result.Name = legacyResult.Name;
            result.RootSuite = new TestSuiteReference { Id = int.Parse(legacyResult.RootSuite.Id), Name = legacyResult.RootSuite.Name };
            return result;
        }

        public List<TestSuite> GetTestSuitesForPlan(string teamProjectName, int planId)
        {
            return _testManagementHttpClient.GetTestSuitesForPlanAsync(teamProjectName, planId).Result.Select(ToTestSuite).ToList();
        }

        public Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestSuite GetTestSuiteById(string teamProjectName, int planId, int suiteId)
        {
            var apiResult = _testManagementHttpClient.GetTestSuiteByIdAsync(teamProjectName, planId, suiteId).Result;
            return ToTestSuite(apiResult);
        }

        private TestSuite ToTestSuite(Microsoft.TeamFoundation.TestManagement.WebApi.TestSuite legacyResult)
        {
            if (legacyResult == null)
            {
                return null;
            }

            var result = new TestSuite { Id = legacyResult.Id };
            result.Project = new TeamProjectReference { Name = legacyResult.Project.Name, Id = Guid.Parse(legacyResult.Project.Id) };
            result.Name = legacyResult.Name;
            result.Plan = new TestPlanReference { Id = int.Parse(legacyResult.Plan.Id), Name = legacyResult.Plan.Name };
            // The suite type arrives as a string and is parsed case-sensitively by name; a value
            // that names no TestSuiteType member throws ArgumentException.
            result.SuiteType = (TestSuiteType)Enum.Parse(typeof(TestSuiteType), legacyResult.SuiteType);
            result.ParentSuite = ToSuiteReference(legacyResult.Parent);
            result.RequirementId = legacyResult.RequirementId;
            return result;
        }

        public TestConfiguration GetTestConfigurationById(string teamProjectName, int configurationId)
        {
            return ToTestConfiguration(_testManagementHttpClient.GetTestConfigurationByIdAsync(teamProjectName, configurationId).Result);
        }

        public List<TestConfiguration> GetTestConfigurations(string teamProjectName)
        {
            return _testManagementHttpClient.GetTestConfigurationsAsync(teamProjectName).Result.Select(ToTestConfiguration).ToList();
        }

        public CloneTestPlanOperationInformation GetCloneInformation(string teamProjectName, int cloneOpId)
        {
            throw new NotSupportedException();
        }

        public CloneTestCaseOperationInformation GetTestCaseCloneInformation(string teamProjectName, int cloneOpId)
        {
            throw new NotSupportedException();
        }

        private static TestConfiguration ToTestConfiguration(Microsoft.TeamFoundation.TestManagement.WebApi.TestConfiguration legacyResult)
        {
            // Only the ID and name are copied into the returned configuration.
            var result = new TestConfiguration { Id = legacyResult.Id };
            result.Name = legacyResult.Name;
            return result;
        }
    }
}

/*
 * Opens or creates test case synchronizers, finds, opens or creates test suites, resolves test
 * configurations and loads test points, using the Azure DevOps test plan, test management and work
 * item clients. The constructor takes the clients from the service provider once, and every later
 * call reuses them together with the team project name from the settings. Suite lookups go from
 * GetTestSuite into GetTestSuiteInternal. That method tries a numeric id first, then a name
 * search, and can create a static suite in a plan picked by GetPlanForCreateSuite. Test points are
 * mapped to TestPointDetails, with work item fields read from loosely typed JSON properties.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Integration;
using BelroDor.AzureDevOps.Integration.TestCaseManagement;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using BelroDor.AzureDevOps.TfsIntegration.Diff;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class TestCaseManager
    {
        private readonly WorkItemFinder _workItemFinder;
        private readonly BelroDorTracer _tracer;
        private readonly ITestPlanHttpClient _testPlanHttpClient;
        private readonly IWorkItemTrackingHttpClient _workItemTrackingHttpClient;
        private readonly ITestManagementHttpClient _testManagementHttpClient;
        private readonly SyncSettings _settings;
        private readonly TestCaseSynchronizerFactory _testCaseSynchronizerFactory;
        private readonly IIntegrationServices _integrationServices;
        public IRemoteConnection RemoteConnection { get; }

        public TestCaseManager(ITfsServiceProvider tfsServiceProvider, SyncSettings settings,
            TestCaseSynchronizerFactory testCaseSynchronizerFactory, WorkItemFinder workItemFinder,
            BelroDorTracer tracer, ITestPlanHttpClient testPlanHttpClient)
        {
            _settings = settings;
            _testCaseSynchronizerFactory = testCaseSynchronizerFactory;
            _workItemFinder = workItemFinder;
            _tracer = tracer;
            _testPlanHttpClient = testPlanHttpClient;

            // RemoteConnection is the service provider object itself. The three clients below are
            // fetched here once and shared by every method of this instance.
            RemoteConnection = tfsServiceProvider;
            _testManagementHttpClient = tfsServiceProvider.GetTestManagementHttpClient();
            _workItemTrackingHttpClient = tfsServiceProvider.GetWorkItemTrackingHttpClient();
            _integrationServices = tfsServiceProvider.IntegrationServices;
        }

        /// <summary>
        /// Loads an existing test case through the finder and wraps it with
        /// ignoreRemoteModification set to false.
        /// </summary>
        public TestCaseSynchronizer Open(TestCaseIdentifier testCaseId)
        {
            var testCase = _workItemFinder.GetTestCase(testCaseId);
            return _testCaseSynchronizerFactory.CreateTestCaseSynchronizer(testCase, ignoreRemoteModification: false, workItemTrackingHttpClient: _workItemTrackingHttpClient, integrationServices: _integrationServices);
        }

        /// <summary>
        /// Unlike Open, this passes ignoreRemoteModification as true, and the wrapped test case is
        /// a new one from the finder.
        /// </summary>
        public TestCaseSynchronizer Create()
        {
            var testCase = _workItemFinder.CreateTestCase();
            return _testCaseSynchronizerFactory.CreateTestCaseSynchronizer(
                testCase, ignoreRemoteModification: true, workItemTrackingHttpClient: _workItemTrackingHttpClient, integrationServices: _integrationServices);
        }

        /// <summary>
        /// Returns null when the finder finds no suite with that title, so callers must check the
        /// result. planId and loadTestCaseIds are passed through to the finder unchanged.
        /// </summary>
        public TestSuiteSynchronizer? FindTestSuite(string testSuiteTitle, int? planId = null, bool loadTestCaseIds = true)
        {
            var testSuiteWrapper = _workItemFinder.FindTestSuiteByName(testSuiteTitle, planId, loadTestCaseIds);
            if (testSuiteWrapper == null)
                return null;

            return TestSuiteSynchronizer.Create(testSuiteWrapper, _testManagementHttpClient, this, _settings, _tracer);
        }

        /// <summary>
        /// Unlike FindTestSuite, a missing suite is reported with a BelroDorException instead of
        /// null.
        /// </summary>
        public TestSuiteSynchronizer OpenTestSuite(int id, int? planId = null, bool loadTestCaseIds = true)
        {
            var testSuiteWrapper = _workItemFinder.FindTestSuiteById(id, planId, loadTestCaseIds);
            if (testSuiteWrapper == null)
                throw new BelroDorException($"Test suite with id #{id} not found.");

            return TestSuiteSynchronizer.Create(testSuiteWrapper, _testManagementHttpClient, this, _settings, _tracer);
        }

        /// <summary>
        /// With a planId it loads that plan and wraps any failure, keeping the original exception
        /// as the inner one. Without a planId the project must have exactly one plan. Only a
        /// BelroDorException is rewrapped here, and just its message is kept.
        /// </summary>
        public TestPlan GetPlanForCreateSuite(int? planId = null, string? testSuiteTitle = null)
        {
            // Adds the quoted title to error messages, so a title of Login gives "Unable to create
            // test suite 'Login': ...". A null title adds nothing.
            string ErrorMessageDetails()
            {
                return testSuiteTitle != null ? $" '{testSuiteTitle}'" : "";
            }

            TestPlan plan;
            if (planId != null)
            {
                try
                {
                    plan = _testPlanHttpClient.GetPlanById(_settings.TeamProjectName, planId.Value);
                }
                catch (Exception ex)
                {
                    throw new BelroDorException(
                        $"Unable to create test suite{ErrorMessageDetails()}: Unable to load test plan #{planId.Value}.",
                        ex);
                }
            }
            else
            {
                try
                {
                    plan = GetTargetSingleTestPlan();
                }
                catch (BelroDorException ex)
                {
                    throw new BelroDorException(
                        $"Unable to create test suite{ErrorMessageDetails()}: {ex.Message} Please create the static test suite manually in the appropriate test plan.");
                }
            }

            return plan;
        }

        /// <summary>
        /// The parent defaults to the root suite of the chosen plan. parentSuiteId must refer to an
        /// existing suite, because its numeric id is read.
        /// </summary>
        public StaticTestSuiteSynchronizer CreateStaticTestSuite(string? testSuiteTitle, int? planId = null, TestSuiteIdentifier? parentSuiteId = null)
        {
            var plan = GetPlanForCreateSuite(planId, testSuiteTitle);
            var parent = parentSuiteId ?? TestSuiteIdentifier.CreateExisting(plan.RootSuite.Id);

            var testSuite = _workItemFinder.CreateStaticTestSuite(plan.Id, parent.GetExistingNumericId());
            // A null title becomes "BelroDor Suite " followed by the current local date and time.
            testSuite.Name = testSuiteTitle ?? $"BelroDor Suite {DateTime.Now}";

            return new StaticTestSuiteSynchronizer(testSuite, _testManagementHttpClient, this, _settings, _tracer);
        }

        /// <summary>
        /// Counts the test cases returned by the test management client for the given plan and
        /// suite.
        /// </summary>
        public int LoadTestSuiteTestCaseCount(int planId, int testSuiteId)
        {
            return _testManagementHttpClient.GetTestCases(_settings.TeamProjectName, planId, testSuiteId).Count;
        }

        /// <summary>
        /// Zero plans and more than one plan both throw. Their messages are placed inside the error
        /// text built by GetPlanForCreateSuite.
        /// </summary>
        public TestPlan GetTargetSingleTestPlan()
        {
            var testPlans = _testPlanHttpClient.GetTestPlans(_settings.TeamProjectName, includePlanDetails: true);
            if (testPlans.Count == 0)
                throw new BelroDorException("Unable to find a test plan.");
            if (testPlans.Count > 1)
                throw new BelroDorException("Multiple test plans found.");

            return testPlans[0];
        }

        public TestRunConfiguration OpenTestConfiguration(int configurationId)
        {
            var testConfiguration = _testPlanHttpClient.GetTestConfigurationById(_settings.TeamProjectName, configurationId);
            return new TestRunConfiguration(testConfiguration.Id, testConfiguration.Name);
        }

        /// <summary>
        /// Matching is case-insensitive under the current culture, and the first match wins. When
        /// nothing matches, the result is null unless throwWhenNotFound is set. In that case the
        /// message lists every configuration, for example "#1 - Windows, #2 - Linux".
        /// </summary>
        public TestRunConfiguration? FindTestConfiguration(string configurationName, bool throwWhenNotFound = false)
        {
            var targetConfigurations = _testPlanHttpClient.GetTestConfigurations(_settings.TeamProjectName);
            var testConfiguration = targetConfigurations.FirstOrDefault(c => string.Equals(c.Name, configurationName, StringComparison.CurrentCultureIgnoreCase));

            if (testConfiguration == null)
            {
                if (throwWhenNotFound)
                {
                    var configList = string.Join(
                        ", ", targetConfigurations.Select(c => $"#{c.Id} - {c.Name}"));

                    throw new BelroDorException($"Unable to find configuration '{configurationName}'. The following configurations exists: " + configList);
                }
                return null;
            }

            return new TestRunConfiguration(testConfiguration.Id, testConfiguration.Name);
        }

        /// <summary>
        /// Requests only these six work item fields, joined into one comma-separated string, and
        /// passes the configuration id as a string. The server call runs right away, but the
        /// mapping below runs only when the result is enumerated.
        /// </summary>
        public IEnumerable<TestPointDetails> GetTestPoints(int testPlanId, int testSuiteId, TestRunConfiguration configuration)
        {
            var points = _testManagementHttpClient.GetPoints(_settings.TeamProjectName, testPlanId, testSuiteId,
                configuration.Id.ToString(), string.Join(",", new[]
                {
                    "System.Rev",
                    "System.Title",
                    "Microsoft.VSTS.TCM.Steps",
                    "Microsoft.VSTS.TCM.AutomatedTestStorage",
                    "Microsoft.VSTS.TCM.AutomatedTestName",
                    "Microsoft.VSTS.TCM.AutomatedTestType"
                }));

            // The test case id arrives as a string and is parsed with int.Parse. A field missing
            // from the properties ends up as 0 for the revision and null for the strings.
            return points.Select(p => new TestPointDetails()
            {
                PointId = p.Id,
                TestSuiteId = testSuiteId,

                TestCaseIdentifier = TestCaseIdentifier.CreateExistingFromNumericId(int.Parse(p.TestCase.Id)),
                TestCaseRevision = GetWorkItemProperty<int>(p.WorkItemProperties, "System.Rev"),
                TestCaseTitle = GetWorkItemProperty<string>(p.WorkItemProperties, "System.Title"),
                StepsXml = GetWorkItemProperty<string>(p.WorkItemProperties, "Microsoft.VSTS.TCM.Steps"),
                AutomationSettings = GetAutomationSettings(p)
            });
        }

        /// <summary>
        /// Returns null when the automated test name is null or empty. A missing storage becomes
        /// "Unspecified (BelroDor)" and a missing type becomes "Gherkin".
        /// </summary>
        private AutomationSettings? GetAutomationSettings(Microsoft.TeamFoundation.TestManagement.WebApi.TestPoint testPoint)
        {
            var testStorage = GetWorkItemProperty<string?>(testPoint.WorkItemProperties, "Microsoft.VSTS.TCM.AutomatedTestStorage");
            var testName = GetWorkItemProperty<string?>(testPoint.WorkItemProperties, "Microsoft.VSTS.TCM.AutomatedTestName");
            var testType = GetWorkItemProperty<string?>(testPoint.WorkItemProperties, "Microsoft.VSTS.TCM.AutomatedTestType");
            if (string.IsNullOrEmpty(testName))
                return null;
            return new AutomationSettings(testStorage ?? "Unspecified (BelroDor)", testName, testType ?? "Gherkin");
        }

        /// <summary>
        /// Expects props to be an object array of JObjects shaped like {"workItem": {"key": name,
        /// "value": v}}. The first entry whose key equals name (ordinal, case-sensitive) is
        /// converted with Value&lt;T&gt;. Any other shape, or no match, yields default(T).
        /// </summary>
        private T? GetWorkItemProperty<T>(object? props, string name)
        {
            if (props is object[] propArray)
            {
                var propValue = propArray
                    .OfType<Newtonsoft.Json.Linq.JObject>()
                    .Select(jp =>
                    {
                        if (jp.TryGetValue("workItem", out var workItem) &&
                            workItem is Newtonsoft.Json.Linq.JObject jWorkItem &&
                            jWorkItem.TryGetValue("key", out var jName) &&
                            name.Equals(jName.Value<string>()) &&
                            jWorkItem.TryGetValue("value", out var value))
                        {
                            return value;
                        }
                        return null;
                    })
                    .FirstOrDefault(vt => vt != null);
                if (propValue != null)
                {
                    return propValue.Value<T>();
                }
            }

            return default;
        }

        /// <summary>
        /// Read-only lookup that never creates a missing suite. It still throws when the suite
        /// cannot be found.
        /// </summary>
        public ITestSuiteReader GetTestSuiteReader(TestSuiteConfiguration testSuiteConfiguration, bool loadTestCaseIds)
        {
            return GetTestSuite(testSuiteConfiguration, createStaticIfNotFound: false, loadTestCaseIds);
        }

        /// <summary>
        /// Here a suite found by name only can be created as a static suite. AssertStaticTestSuite
        /// runs before the cast so that a non-static existing suite is rejected first.
        /// </summary>
        public StaticTestSuiteSynchronizer GetStaticTestSuite(TestSuiteConfiguration testSuiteConfiguration, bool loadTestCaseIds)
        {
            var testSuite = GetTestSuite(testSuiteConfiguration, createStaticIfNotFound: true, loadTestCaseIds);
            testSuite.AssertStaticTestSuite();
            return (StaticTestSuiteSynchronizer)testSuite;
        }

        /// <summary>
        /// Times the lookup. It writes the hint only when no test plan id was configured and the
        /// load took at least two seconds. The hint names the plan id of the suite that was found.
        /// </summary>
        public TestSuiteSynchronizer GetTestSuite(TestSuiteConfiguration testSuiteConfiguration, bool createStaticIfNotFound, bool loadTestCaseIds)
        {
            var slowTestSuiteLoad = TimeSpan.FromSeconds(2);
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var testSuiteDetails = GetTestSuiteInternal(testSuiteConfiguration, createStaticIfNotFound, loadTestCaseIds);

            stopwatch.Stop();
            if (testSuiteDetails != null &&
                testSuiteConfiguration.TestPlanId == null &&
                stopwatch.Elapsed >= slowTestSuiteLoad)
            {
                _tracer.TraceHint($"Hint: to improve the execution time of the test suite loading, specify the test plan ID '{testSuiteDetails.TestPlanId}' in the 'remote/testSuite/testPlanId' setting of the configuration.");
            }

            return testSuiteDetails;
        }

        /// <summary>
        /// Precedence is an explicit Id, then a name of the form "#digits" (for example "#1234"
        /// gives id 1234), then a search by the plain name.
        /// </summary>
        private TestSuiteSynchronizer GetTestSuiteInternal(TestSuiteConfiguration testSuiteConfiguration, bool createStaticIfNotFound, bool loadTestCaseIds)
        {
            int? id = testSuiteConfiguration.Id;
            // A name such as "#abc" fails to parse, so the search looks for the literal name
            // "#abc".
            if (id == null && testSuiteConfiguration.Name != null && testSuiteConfiguration.Name.StartsWith("#") &&
                int.TryParse(testSuiteConfiguration.Name.Substring(1), out var idFromName))
            {
                id = idFromName;
            }
            if (id != null)
            {
                return OpenTestSuite(id.Value, testSuiteConfiguration.TestPlanId, loadTestCaseIds);
            }

            if (testSuiteConfiguration.Name != null)
            {
                var testSuite = FindTestSuite(testSuiteConfiguration.Name, testSuiteConfiguration.TestPlanId, loadTestCaseIds);
                if (testSuite == null)
                {
                    if (createStaticIfNotFound)
                    {
                        // The new suite goes under the root suite of the configured plan, or of
                        // the project's single plan when no plan id is set.
                        testSuite = CreateStaticTestSuite(testSuiteConfiguration.Name, testSuiteConfiguration.TestPlanId);
                    }
                    else
                    {
                        // A name made only of digits, such as "1234", gets a hint about using the
                        // id setting or the #1234 form. An empty name also passes this check.
                        if (testSuiteConfiguration.Name.All(char.IsDigit))
                        {
                            throw new BelroDorException($"Could not find test suite '{testSuiteConfiguration}'. Consider specifying it as Test Suite ID instead using the 'id' setting in the configuration file or using the #1234 format.");
                        }

                        throw new BelroDorException($"Could not find test suite '{testSuiteConfiguration}'.");
                    }
                }

                return testSuite;
            }

            // Reached only when the configuration has neither an id nor a name.
            throw new InvalidOperationException("Invalid test suite configuration");
        }

        /// <summary>
        /// Fetches the full suite list of the plan from the server on every call. The three public
        /// methods below each make one such call.
        /// </summary>
        private List<TestSuite> GetAllTestSuitesForPlan(int testPlanId)
        {
            return _testPlanHttpClient.GetTestSuitesForPlan(_settings.TeamProjectName, testPlanId);
        }

        /// <summary>
        /// Keeps requirement-based suites with a positive RequirementId. Each one is then reopened
        /// by id through GetTestSuiteReader, without loading test case ids.
        /// </summary>
        public ITestSuiteReader[] GetRequirementTestSuites(int testPlanId)
        {
            var allTestSuitesForPlan = GetAllTestSuitesForPlan(testPlanId);
            return allTestSuitesForPlan
                .Where(s => s.SuiteType == TestSuiteType.RequirementTestSuite && s.RequirementId > 0)
                .Select(s => GetTestSuiteReader(new TestSuiteConfiguration() { Id = s.Id, TestPlanId = testPlanId }, false))
                .ToArray();
        }

        public ITestSuiteReader[] GetTestSuites(int testPlanId)
        {
            var allTestSuitesForPlan = GetAllTestSuitesForPlan(testPlanId);
            return allTestSuitesForPlan
                .Select(s => GetTestSuiteReader(new TestSuiteConfiguration() { Id = s.Id, TestPlanId = testPlanId }, false))
                .ToArray();
        }

        /// <summary>
        /// Returns every descendant of the given suites within the plan, but not the given suites
        /// themselves. Given suites that are not in the plan's list are ignored.
        /// </summary>
        public ITestSuiteReader[] GetSubSuitesFor(int testPlanId, ITestSuiteReader[] suites)
        {
            var allTestSuitesForPlan = GetAllTestSuitesForPlan(testPlanId);
            var subSuites = new HashSet<TestSuite>(allTestSuitesForPlan.Where(sub => suites.Any(s => s.Id.GetExistingNumericId() == sub.Id)));
            // Holds the set size from before each pass. The loop stops once a pass adds no new
            // suite.
            var fixedPointCounter = 0;

            while(subSuites.Count > fixedPointCounter)
            {
                fixedPointCounter = subSuites.Count;
                // Adds each suite whose parent is already in the set. Re-adding a suite that is
                // already present does not raise the count. For the tree A→B→C started from A, the
                // set grows to A, B and C and then stays the same.
                subSuites.AddRange(
                    allTestSuitesForPlan.Where(sub =>
                        sub.ParentSuite != null && subSuites.Any(s => s.Id == sub.ParentSuite.Id)));
            }
            // Removes the starting suites, so for the example above only B and C are returned.
            subSuites.RemoveWhere(sub=> suites.Any(s => s.Id.GetExistingNumericId() == sub.Id));

            return subSuites
                .Select(s => GetTestSuiteReader(new TestSuiteConfiguration() { Id = s.Id, TestPlanId = testPlanId }, false))
                .ToArray();
        }

        /// <summary>
        /// Copies each assigned configuration's id and name into a TestRunConfiguration.
        /// </summary>
        public TestRunConfiguration[] GetAssignedConfigurations(ITestSuiteReader testSuite)
        {
            return testSuite.GetAssignedConfigurations().Select(c => new TestRunConfiguration(c.Id, c.Name)).ToArray();
        }
    }
}

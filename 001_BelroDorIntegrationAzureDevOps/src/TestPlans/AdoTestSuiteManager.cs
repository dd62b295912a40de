/*
 * Finds, opens and creates Azure DevOps test plans and test suites, resolving a suite given as a
 * numeric ID, a title search or a slash-separated path whose elements are titles, "#id" references
 * or "/" for the plan's root suite. Plans come from the test plan client or from WIQL title
 * queries. Suites are loaded by ID or found by title, wrapped as static or dynamic wrappers and
 * handed out as TestSuiteSynchronizer readers. All lookups share three concurrent caches: plans
 * keyed by "#id", by name or by "!" for the project's single plan; single suites keyed by plan and
 * suite ID, including misses stored as null; and full suite lists per plan, loaded once enough
 * by-name lookups have run. Client failures are rethrown as BelroDor exceptions with specific
 * error codes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi.Legacy;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using Newtonsoft.Json.Linq;
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.AzureDevOps.TestPlans.TypedWrappers;
using BelroDor.Integration.AzureDevOps.TestRuns;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using SuiteCollection = System.Collections.Concurrent.ConcurrentBag<BelroDor.Integration.AzureDevOps.TestPlans.TypedWrappers.TestSuiteWrapper>;
using TestPlan = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestPlan;
using TestSuite = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestSuite;
using TestSuiteType = Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestSuiteType;
using TestPoint = Microsoft.TeamFoundation.TestManagement.WebApi.TestPoint;

namespace BelroDor.Integration.AzureDevOps.TestPlans
{
    /// <summary>
    /// Object structures:
    /// - Project (ProjectName)
    ///   - Test Plan (TestPlanName / TestPlanId) - can be omitted
    ///     - Suite (followed by / separators):
    ///       * Full/relative path:
    ///         - SuiteName 
    ///         - SubSuiteName/SuiteName
    ///         - #SuiteId
    ///         - #SuiteId/SubSuiteName/SuiteName
    ///       * Titles and IDs:
    ///         - #SuiteId/SubSuiteName  (SuiteNameSearch can be empty)
    ///         - #SuiteId/#SubSuiteId/ (SuiteNameSearch can be empty)
    /// </summary>
    public class AdoTestSuiteManager
    {
        private readonly BelroDorTracer _tracer;
        private readonly ITestPlanHttpClient _testPlanHttpClient;
        private readonly ITestManagementHttpClient _testManagementHttpClient;
        private readonly IWorkItemTrackingHttpClient _workItemTrackingClient;
        private readonly BelroDorSettings _settings;
        private readonly Synchronization.IManagedWorkItemSynchronizerManager _synchronizerManager;
        private readonly AdoWorkItemTypes _workItemTypes;

        /// <summary>
        /// A path element equal to this value stands for the plan's root suite;
        /// GetTestSuiteInternal also treats a whole path of "/" as this single element.
        /// </summary>
        public const string RootSuiteNameSearch = "/";
        public const char SuitePathSeparator = '/';

        /// <summary>
        /// Exposes the connection passed to the constructor.
        /// </summary>
        public IRemoteConnection RemoteConnection { get; }

        /// <summary>
        /// The test plan client is injected, while the test management and work item tracking
        /// clients are taken from the connection. All of them are held for the lifetime of the
        /// manager and shared by every wrapper and synchronizer it creates.
        /// </summary>
        public AdoTestSuiteManager(IAdoConnection adoConnection, BelroDorSettings settings, BelroDorTracer tracer, ITestPlanHttpClient testPlanHttpClient, Synchronization.IManagedWorkItemSynchronizerManager synchronizerManager, AdoWorkItemTypes adoWorkItemTypes)
        {
            _settings = settings;
            _tracer = tracer;
            _testPlanHttpClient = testPlanHttpClient;
            _synchronizerManager = synchronizerManager;
            RemoteConnection = adoConnection;
            _workItemTypes = adoWorkItemTypes;

            _testManagementHttpClient = adoConnection.GetTestManagementHttpClient();
            _workItemTrackingClient = adoConnection.GetWorkItemTrackingHttpClient();
        }

        /// <summary>
        /// Returns null when no suite with this title passes the filter. The filter gets the
        /// candidate wrapper and a getter for its plan, so a filter that never calls the getter
        /// never causes the plan to be fetched.
        /// </summary>
        public TestSuiteSynchronizer FindTestSuite(string testSuiteTitle, TestPlanIdentifier planId = null, bool loadTestCaseIds = true, Func<TestSuiteWrapper, Func<TestPlan>, bool> suiteFilterFunc = null)
        {
            try
            {
                var testSuiteWrapper = FindTestSuiteByName(testSuiteTitle, planId,
                    loadTestCaseIds: loadTestCaseIds, filterFunc: suiteFilterFunc);
                if (testSuiteWrapper == null)
                    return null;

                return TestSuiteSynchronizer.Create(testSuiteWrapper, _testManagementHttpClient, _synchronizerManager, this, _settings, _tracer);
            }
            catch (Exception ex) when (!(ex is BelroDorException) && ex.IsNormalError())
            {
                throw new BelroDorIntegrationException(ErrorCode.FindingTestSuiteFailed,
                    "Unable to find Test Suite '" + testSuiteTitle + "' (plan: " + (planId?.ToString() ?? "not specified") + ")", ex);
            }
        }

        /// <summary>
        /// Private overload used as a method group in the Select calls below, turning cached
        /// wrappers into readers.
        /// </summary>
        private ITestSuiteReader GetTestSuiteReader(TestSuiteWrapper testSuiteWrapper)
        {
            return TestSuiteSynchronizer.Create(testSuiteWrapper, _testManagementHttpClient, _synchronizerManager, this, _settings, _tracer);
        }

        /// <summary>
        /// Unlike FindTestSuite, a missing suite is an error here (TestSuiteNotFoundById). When no
        /// plan is given, FindTestSuiteById probes every plan of the project in turn.
        /// </summary>
        public TestSuiteSynchronizer OpenTestSuite(int id, TestPlanIdentifier planId = null, bool loadTestCaseIds = true)
        {
            try
            {
                var testSuiteWrapper = FindTestSuiteById(id, planId, loadTestCaseIds: loadTestCaseIds);
                if (testSuiteWrapper == null)
                    throw new BelroDorException(ErrorCode.TestSuiteNotFoundById, $"Test suite with id #{id} not found.");

                return TestSuiteSynchronizer.Create(testSuiteWrapper, _testManagementHttpClient, _synchronizerManager, this, _settings, _tracer);
            }
            catch (Exception ex) when (!(ex is BelroDorException) && ex.IsNormalError())
            {
                throw new BelroDorIntegrationException(ErrorCode.LoadingTestSuiteFailed,
                    $"Unable to open Test Suite #{id} (plan: {planId?.ToString() ?? "not specified"})", ex);
            }
        }

        /// <summary>
        /// Picks the plan that a new suite will go into. An explicit plan ID is loaded by ID;
        /// without one, the project must contain exactly one plan, otherwise
        /// GetTargetSingleTestPlan throws. The optional title is only used to make error messages
        /// more specific.
        /// </summary>
        public TestPlan GetTestPlanForCreateSuite(TestPlanIdentifier planId = null, string testSuiteTitle = null)
        {
            // Produces " 'Title'" with a leading space and quotes when a title is known, or an
            // empty string otherwise, so the messages below read naturally either way.
            string ErrorMessageDetails()
            {
                return testSuiteTitle != null ? " '" + testSuiteTitle + "'" : "";
            }

            TestPlan testPlan;
            if (planId != null)
            {
                try
                {
                    testPlan = GetTestPlanByIdInternal(planId.GetExistingNumericId());
                }
                catch (BelroDorException ex)
                {
                    throw new BelroDorException(ErrorCode.FindingTestSuiteParentFailed, $"Unable to create Test Suite{ErrorMessageDetails()}: Unable to load test plan #{planId}.", ex);
                }
                catch (Exception ex) when (ex.IsNormalError())
                {
                    throw new BelroDorIntegrationException(ErrorCode.FindingTestSuiteParentFailed, $"Unable to create Test Suite{ErrorMessageDetails()}: Unable to load test plan #{planId}.", ex);
                }
            }
            else
            {
                try
                {
                    testPlan = GetTargetSingleTestPlan();
                }
                catch (BelroDorException ex)
                {
                    // The inner message is folded into the new text together with advice about the
                    // 'testPlan' setting, and the original exception is not attached as the inner
                    // exception.
                    throw new BelroDorException(ErrorCode.TestPlanNeededForCreateSuite, "Unable to create Test Suite" + ErrorMessageDetails() + ": " + ex.Message + " Please create the static Test Suite manually in the appropriate Test Plan or specify the Test Plan in the configuration using the 'testPlan' setting.");
                }
            }

            return testPlan;
        }

        /// <summary>
        /// GetExistingNumericId is applied before the lookup, so the cache key is built from a
        /// numeric plan ID.
        /// </summary>
        public TestPlan GetTestPlanById(TestPlanIdentifier planId)
        {
            var planNumericId = planId.GetExistingNumericId();
            return GetTestPlanByIdInternal(planNumericId);
        }

        /// <summary>
        /// Holds plans under three kinds of key in one dictionary: "#&lt;id&gt;", the plan name
        /// (null names stored under ""), and "!" for the project's single plan. Entries are never
        /// removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, TestPlan> _testPlanCache = new ConcurrentDictionary<string, TestPlan>();

        /// <summary>
        /// Checks the cache first and otherwise fetches the plan by ID. The result is stored under
        /// both its ID key and its name, so a later FindTestPlanByName for the same plan needs no
        /// WIQL query. Example: plan 42 named "Regression" is stored under "#42" and "Regression".
        /// </summary>
        private TestPlan GetTestPlanByIdInternal(int planNumericId)
        {
            var key = $"#{planNumericId}";

            if (_testPlanCache.TryGetValue(key, out var testPlan))
            {
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, "Plan cache hit by ID: " + key);
                return testPlan;
            }

            try
            {
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"ADO:GetPlanById({planNumericId})");
                testPlan = _testPlanHttpClient.GetPlanById(_settings.RemoteProjectName, planNumericId);

                // Store in cache
                _testPlanCache[key] = testPlan;
                _testPlanCache[testPlan.Name ?? ""] = testPlan;
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"Plan cache store: {testPlan.Name} (#{testPlan.Id})");
                return testPlan;
            }
            catch (BelroDorException ex)
            {
                throw new BelroDorException(ErrorCode.TestPlanNotFound, $"Could not find Test Plan #{planNumericId}.", ex);
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                throw new BelroDorIntegrationException(ErrorCode.TestPlanNotFound, $"Could not find Test Plan #{planNumericId}.", ex);
            }
        }

        /// <summary>
        /// Looks up the plan through a WIQL query on the test plan work item type and an exact
        /// title match within the project. Single quotes are removed from the title before it is
        /// placed in the query, so a title containing apostrophes is searched without them.
        /// </summary>
        private TestPlan FindTestPlanByName(string testPlanName)
        {
            // Check cache first
            if (_testPlanCache.TryGetValue(testPlanName, out var testPlan))
            {
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, "Plan cache hit by name: " + testPlanName);
                return testPlan;
            }

            _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, "ADO:QueryByWiql(plan by name: " + testPlanName + ")");
            var workItemRefs = _workItemTrackingClient.QueryByWiql(new Wiql
            {
                Query = "SELECT [System.Id], [System.Title], [System.WorkItemType] FROM WorkItems WHERE System.TeamProject = @project AND [System.WorkItemType] = '" + _workItemTypes.TestPlan + "' AND [System.Title] = '" + testPlanName.Replace("'", "") + "'"
            }, _settings.RemoteProjectName).WorkItems.ToArray();
            // No hit gives null, which the caller turns into a not-found error. A single hit is
            // loaded through the ID path, which also caches it. More than one hit throws and
            // suggests the "#123" form.
            if (workItemRefs.Length == 0)
                return null;

            if (workItemRefs.Length == 1)
                return GetTestPlanByIdInternal(workItemRefs[0].Id);

            throw new BelroDorException(ErrorCode.MultipleTestPlansWithTheSameTitle, $"There are multiple Test Plans with the specified title '{testPlanName}'. Try specifying the ID of the Test Plan instead in #123 form.");
        }

        /// <summary>
        /// A specifier of the form "#&lt;number&gt;" is treated as a plan ID. Anything else,
        /// including "#abc" or a bare "123", is treated as a plan name. A name lookup that finds
        /// nothing ends in TestPlanNotFound, with an extra hint when the specifier consists only of
        /// digits.
        /// </summary>
        public TestPlan GetTestPlan(string testPlanSpecifier)
        {
            if (testPlanSpecifier == null)
                throw new ArgumentNullException(nameof(testPlanSpecifier));

            TestPlan result;
            // Errors on the ID path are not wrapped here because GetTestPlanByIdInternal already
            // wraps them with TestPlanNotFound.
            if (testPlanSpecifier.StartsWith("#") && int.TryParse(testPlanSpecifier.Substring(1), out var planNumericId))
                result = GetTestPlanByIdInternal(planNumericId);
            else
            {
                try
                {
                    result = FindTestPlanByName(testPlanSpecifier);
                }
                catch (Exception ex) when (ex.IsNormalError())
                {
                    throw new BelroDorIntegrationException(ErrorCode.TestPlanNotFound, $"Unable to find Test Plan '{testPlanSpecifier}'.", ex);
                }
            }

            if (result == null)
            {
                // A specifier made only of digits was searched as a title, so the message suggests
                // the "#1234" ID form instead.
                if (testPlanSpecifier.All(char.IsDigit))
                    throw new BelroDorException(ErrorCode.TestPlanNotFound, $"Could not find Test Plan '{testPlanSpecifier}'. Consider specifying it as Test Plan ID instead using the #1234 format.");
                throw new BelroDorException(ErrorCode.TestPlanNotFound, $"Could not find Test Plan '{testPlanSpecifier}'.");
            }

            return result;
        }

        /// <summary>
        /// For the "#&lt;number&gt;" form, the identifier is built without contacting the server.
        /// Any other specifier loads the plan by name through GetTestPlan, and the identifier is
        /// taken from the loaded plan.
        /// </summary>
        public TestPlanIdentifier ResolveTestPlanId(string testPlanSpecifier)
        {
            if (testPlanSpecifier == null)
                throw new ArgumentNullException(nameof(testPlanSpecifier));

            if (testPlanSpecifier.StartsWith("#") && int.TryParse(testPlanSpecifier.Substring(1), out var planNumericId))
            {
                try
                {
                    return TestPlanIdentifier.CreateExisting(planNumericId);
                }
                catch (BelroDorException ex)
                {
                    throw new BelroDorException(ErrorCode.InvalidTestPlanIdSpecified, $"Invalid Test Plan ID specified: {testPlanSpecifier}.", ex);
                }
            }

            var testPlan = GetTestPlan(testPlanSpecifier);
            return testPlan.Identifier();
        }

        /// <summary>
        /// Builds a new static suite in memory; this method makes no server call to create it. The
        /// parent is chosen in this order: the ensureParentSuiteId callback, which defers resolving
        /// the parent until the suite needs it, then the explicit parentSuiteId, then the plan's
        /// root suite.
        /// </summary>
        public StaticTestSuiteSynchronizer CreateStaticTestSuite(string testSuiteTitle, TestPlanIdentifier planId = null, TestSuiteIdentifier parentSuiteId = null, Func<TestSuiteIdentifier> ensureParentSuiteId = null)
        {
            var testPlan = GetTestPlanForCreateSuite(planId, testSuiteTitle: testSuiteTitle);

            StaticTestSuite testSuite;
            if (ensureParentSuiteId != null)
            {
                // The callback is wrapped so that it is only invoked when the new suite asks for
                // its parent ID, which lets an unsaved parent be saved at that point.
                testSuite = CreateStaticTestSuite(testPlan.Id, () => ensureParentSuiteId().GetExistingNumericId());
            }
            else
            {
                testSuite = CreateStaticTestSuite(testPlan.Id, (parentSuiteId ?? TestSuiteIdentifier.CreateExisting(testPlan.RootSuite.Id)).GetExistingNumericId());
            }

            // Without a title, the name is built from the current local timestamp.
            testSuite.Name = testSuiteTitle ?? $"BelroDor Suite {DateTimeOffset.Now}";

            return new StaticTestSuiteSynchronizer(testSuite, _testManagementHttpClient, _synchronizerManager, this, _settings, _tracer);
        }

        /// <summary>
        /// Used when no plan is configured. It succeeds only if the project has exactly one plan.
        /// That plan is cached under "!" as well as under its ID key and its name, so later lookups
        /// in either form are cache hits.
        /// </summary>
        public TestPlan GetTargetSingleTestPlan()
        {
            string key = "!";

            // Check cache first
            if (_testPlanCache.TryGetValue(key, out var testPlan))
            {
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, "Plan cache hit by single plan");
                return testPlan;
            }

            _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, "ADO:GetTestPlans() via GetTargetSingleTestPlan");
            var planList = _testPlanHttpClient.GetTestPlans(_settings.RemoteProjectName, true);
            // Zero plans and more than one plan are both errors with distinct codes; only a count
            // of exactly one reaches the caching below.
            if (planList.Count == 0)
                throw new BelroDorException(ErrorCode.TestPlanNotFoundInProject, "Unable to find any Test Plan.");
            if (planList.Count > 1)
                throw new BelroDorException(ErrorCode.MultipleTestPlansFound, "Multiple Test Plans found in the project, please specify the Test Plan you would like to use.");

            testPlan = planList[0];

            // Store in cache
            _testPlanCache[key] = testPlan;
            _testPlanCache[$"#{testPlan.Id}"] = testPlan;
            _testPlanCache[testPlan.Name ?? ""] = testPlan;
            _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"Plan cache store (single): {testPlan.Name} (#{testPlan.Id})");
            return testPlan;
        }

        /// <summary>
        /// Loads the configuration by ID on every call and keeps only its ID and name.
        /// </summary>
        public TestRunConfiguration OpenTestConfiguration(int configurationId)
        {
            try
            {
                var testConfiguration = _testPlanHttpClient.GetTestConfigurationById(_settings.RemoteProjectName, configurationId);
                return new TestRunConfiguration(testConfiguration.Id, testConfiguration.Name);
            }
            catch (Exception ex) when (!(ex is BelroDorException) && ex.IsNormalError())
            {
                throw new BelroDorIntegrationException(ErrorCode.TestConfigurationLoadingFailed, $"Unable to find Test Configuration #{configurationId}.", ex);
            }
        }

        /// <summary>
        /// Fetches every configuration of the project on each call and takes the first whose name
        /// matches, ignoring case under the current culture. On a miss it returns null, or throws
        /// with a list of "#id - name" entries when throwWhenNotFound is set.
        /// </summary>
        public TestRunConfiguration FindTestConfiguration(string configurationName, bool throwWhenNotFound = false)
        {
            var configList = _testPlanHttpClient.GetTestConfigurations(_settings.RemoteProjectName);
            var testConfiguration = configList.FirstOrDefault(c => string.Equals(c.Name, configurationName, StringComparison.CurrentCultureIgnoreCase));
            if (testConfiguration == null)
            {
                if (throwWhenNotFound)
                {
                    var availableConfigurations = String.Join(", ", configList.Select(c => $"#{c.Id} - {c.Name}"));
                    throw new BelroDorException(ErrorCode.TestConfigurationNotFound, $"Unable to find configuration '{configurationName}'. The following configurations exists: " + availableConfigurations);
                }
                return null;
            }

            return new TestRunConfiguration(testConfiguration.Id, testConfiguration.Name);
        }

        /// <summary>
        /// Loads the points of one suite for one configuration. The configuration ID is passed as a
        /// string filter, and only the listed work item fields are requested, which are exactly the
        /// fields that GetWorkItemProperty reads below.
        /// </summary>
        public TestPointDetails[] GetTestPoints(TestPlanIdentifier testPlanId, int testSuiteId, TestRunConfiguration configuration)
        {
            try
            {
                var testPoints = _testManagementHttpClient.GetPoints(_settings.RemoteProjectName, testPlanId.GetExistingNumericId(), testSuiteId, configuration.Id.ToString(),
                    witFields: "System.Rev,System.Title,Microsoft.VSTS.TCM.Steps,Microsoft.VSTS.TCM.AutomatedTestStorage,Microsoft.VSTS.TCM.AutomatedTestName,Microsoft.VSTS.TCM.AutomatedTestType");

                // Each point's test case ID arrives as a string and is parsed with int.Parse.
                // Revision, title and steps come from the requested fields, and default to 0 or
                // null when a field is absent.
                return testPoints
                    .Select(p => new TestPointDetails
                    {
                        PointId = p.Id,
                        TestSuiteId = testSuiteId,
                        TestCaseIdentifier = TestCaseIdentifier.CreateExistingFromNumericId(int.Parse(p.TestCase.Id)),
                        TestCaseRevision = GetWorkItemProperty<int>(p.WorkItemProperties, "System.Rev"),
                        TestCaseTitle = GetWorkItemProperty<string>(p.WorkItemProperties, "System.Title"),
                        StepsXml = GetWorkItemProperty<string>(p.WorkItemProperties, "Microsoft.VSTS.TCM.Steps"),
                        AutomationSettings = GetAutomationSettings(p)
                    }).ToArray();
            }
            catch (BelroDorException ex)
            {
                throw new BelroDorException(ErrorCode.TestPointLoadingFailed, "Unable to load Test Points", ex);
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                throw new BelroDorIntegrationException(ErrorCode.TestPointLoadingFailed, "Unable to load Test Points", ex);
            }
        }

        /// <summary>
        /// Returns null when the point has no automated test name, which means the test case is not
        /// automated. Otherwise a missing storage value becomes "Unspecified (BelroDor)" and a
        /// missing type becomes "Gherkin".
        /// </summary>
        private AutomationSettings GetAutomationSettings(TestPoint testPoint)
        {
            var storage = GetWorkItemProperty<string>(testPoint.WorkItemProperties, "Microsoft.VSTS.TCM.AutomatedTestStorage");
            var name = GetWorkItemProperty<string>(testPoint.WorkItemProperties, "Microsoft.VSTS.TCM.AutomatedTestName");
            var type = GetWorkItemProperty<string>(testPoint.WorkItemProperties, "Microsoft.VSTS.TCM.AutomatedTestType");

            if (String.IsNullOrEmpty(name))
                return null;

            return new AutomationSettings(storage ?? "Unspecified (BelroDor)", name, type ?? "Gherkin");
        }

        /// <summary>
        /// Expects the properties as an object array of JObjects shaped like {"workItem": {"key":
        /// ..., "value": ...}}. It returns the value of the first entry whose key equals the name
        /// (ordinal, case-sensitive), converted to T. Anything else yields default(T): for example,
        /// a missing "System.Rev" gives 0 and a missing title gives null.
        /// </summary>
        private T GetWorkItemProperty<T>(object props, string name)
        {
            if (props is object[] arr)
            {
                var result = arr.OfType<Newtonsoft.Json.Linq.JObject>().Select(jp => jp.TryGetValue("workItem", out var workItemToken) && workItemToken is Newtonsoft.Json.Linq.JObject phvObj && phvObj.TryGetValue("key", out var keyToken) && name.Equals(keyToken.Value<string>()) && phvObj.TryGetValue("value", out var value) ? value : null).FirstOrDefault(vt => vt != null);
                if (result != null)
                    return result.Value<T>();
            }

            return default(T);
        }

        public ITestSuiteReader GetTestSuiteReader(TestSuiteConfiguration testSuiteConfiguration, bool loadTestCaseIds)
        {
            return GetTestSuite(testSuiteConfiguration, loadTestCaseIds);
        }

        /// <summary>
        /// Every exception is swallowed, including not-found and multiple-match errors, and
        /// reported only as a false result; GetParentSuiteConfiguration relies on this to fall back
        /// to the root path.
        /// </summary>
        public bool TryGetTestSuiteReader(TestSuiteConfiguration testSuiteConfiguration, bool loadTestCaseIds, out ITestSuiteReader testSuiteReader)
        {
            try
            {
                testSuiteReader = GetTestSuite(testSuiteConfiguration, loadTestCaseIds);
                return true;
            }
            catch (Exception)
            {
                testSuiteReader = null;
                return false;
            }
        }

        /// <summary>
        /// Runs the same resolution as GetTestSuite, but creates missing static suites along the
        /// way. It then asserts that the result is static before casting, so resolving to an
        /// existing dynamic suite fails in AssertStaticTestSuite rather than in the cast.
        /// </summary>
        public StaticTestSuiteSynchronizer GetOrCreateStaticTestSuite(TestSuiteConfiguration testSuiteConfiguration, bool loadTestCaseIds)
        {
            var suite = GetOrCreateTestSuite(testSuiteConfiguration, createStaticIfNotFound: true, loadTestCaseIds: loadTestCaseIds);

            suite.AssertStaticTestSuite();
            return (StaticTestSuiteSynchronizer)suite;
        }

        public TestSuiteSynchronizer GetTestSuite(TestSuiteConfiguration testSuiteConfiguration, bool loadTestCaseIds)
        {
            return GetOrCreateTestSuite(testSuiteConfiguration, createStaticIfNotFound: false, loadTestCaseIds: loadTestCaseIds);
        }

        /// <summary>
        /// Times the resolution and, when no plan was configured and the lookup took two seconds or
        /// more, prints a hint with the plan ID that was found. Searching without a plan goes
        /// through every plan in the project, which is why naming the plan speeds it up.
        /// </summary>
        private TestSuiteSynchronizer GetOrCreateTestSuite(TestSuiteConfiguration testSuiteConfiguration, bool createStaticIfNotFound, bool loadTestCaseIds)
        {
            var timeThreshold = TimeSpan.FromSeconds(2);

            var sw = new Stopwatch();
            sw.Start();

            var suite = GetTestSuiteInternal(testSuiteConfiguration, createStaticIfNotFound, loadTestCaseIds);

            sw.Stop();

            if (suite != null && testSuiteConfiguration.TestPlan == null && sw.Elapsed >= timeThreshold)
            {
                _tracer.TraceHint($"Hint: to improve the execution time of the Test Suite loading, specify the test plan ID '{suite.TestPlanId}' in the 'remote/scope/testSuite/testPlanId' setting of the configuration.");
            }

            return suite;
        }

        /// <summary>
        /// A configuration is resolved by the first setting that is present, checked in this order:
        /// Id, TitleSearch, then Path. A configuration with none of these throws
        /// InvalidOperationException.
        /// </summary>
        private TestSuiteSynchronizer GetTestSuiteInternal(TestSuiteConfiguration testSuiteConfiguration, bool createStaticIfNotFound, bool loadTestCaseIds)
        {
            // The plan is resolved once up front; a "#id" plan needs no server call, while a plan
            // name costs a lookup.
            var testPlanId = testSuiteConfiguration.TestPlan == null ? null : ResolveTestPlanId(testSuiteConfiguration.TestPlan);

            TestSuiteSynchronizer OpenFromId(int suiteId) => OpenTestSuite(suiteId, testPlanId, loadTestCaseIds: loadTestCaseIds);

            // Resolves a single path element. "/" opens the root suite of the configured plan, or
            // of the project's only plan. "#n" opens suite n by ID. Any other text is a title
            // search restricted to the children of parentSuite, or to the plan root when isRoot is
            // set.
            TestSuiteSynchronizer CreateOrGetTestSuite(string suiteName, TestSuiteSynchronizer parentSuite = null, bool isRoot = false)
            {
                if (suiteName == RootSuiteNameSearch)
                {
                    var rootTestPlan = GetTestPlanForCreateSuite(testPlanId);
                    return OpenTestSuite(rootTestPlan.RootSuite.Id, rootTestPlan.Identifier(), loadTestCaseIds: loadTestCaseIds);
                }

                if (suiteName.StartsWith("#") && int.TryParse(suiteName.Substring(1), out var suiteId))
                    return OpenFromId(suiteId);

                // With isRoot, a match must sit directly under its plan's root suite. With an
                // existing parent, a match must have that parent's ID. When the parent is still
                // unsaved (IsNew), the filter rejects every candidate, because an unsaved suite
                // has no children on the server. With no parent, as for TitleSearch, no filter is
                // applied.
                var testSuite = FindTestSuite(suiteName, testPlanId, loadTestCaseIds: loadTestCaseIds,
                    suiteFilterFunc: isRoot
                        ? ((s, planGetter) => s.ParentSuiteId == planGetter().RootSuite.Id)
                        : parentSuite != null ? ((s, _) => !parentSuite.IsNew && s.ParentSuiteId == parentSuite.Id.GetExistingNumericId()) : (Func<TestSuiteWrapper, Func<TestPlan>, bool>)null);
                if (testSuite == null)
                {
                    if (createStaticIfNotFound)
                    {
                        // When the parent is unsaved, the new suite gets a callback that saves the
                        // parent and returns its ID instead of a fixed parent ID. The parent is
                        // therefore created through this callback, only once its child asks for
                        // it, so a run of missing path elements is created parent-first.
                        testSuite = CreateStaticTestSuite(suiteName, testPlanId, parentSuite?.Id, ensureParentSuiteId: parentSuite != null && parentSuite.IsNew ? (() =>
                        {
                            _tracer?.LogVerbose("Creating parent Test Suite '" + parentSuite.Title + "'.");

                            try
                            {
                                parentSuite.Save();
                            }
                            catch (BelroDorException ex)
                            {
                                throw new BelroDorException(ErrorCode.CreatingTestSuiteParentFailed, $"Unable to create parent Test Suite for {testSuiteConfiguration}.", ex);
                            }
                            catch (Exception ex) when (ex.IsNormalError())
                            {
                                throw new BelroDorIntegrationException(ErrorCode.CreatingTestSuiteParentFailed, $"Unable to create parent Test Suite for {testSuiteConfiguration}.", ex);
                            }
                            return parentSuite.Id;
                        }) : (Func<TestSuiteIdentifier>)null);
                    }
                    else
                    {
                        // The plan is named in the message only when one was configured.
                        string planText = testPlanId == null ? "" : $" in Test Plan #{testPlanId}";
                        // A title made only of digits was probably meant as an ID, so the message
                        // points to the 'id' setting and the "#1234" form.
                        if (suiteName.All(char.IsDigit))
                        {
                            throw new BelroDorException(ErrorCode.TestSuiteNotFoundWithCreateNew,
                                $"Could not find Test Suite '{testSuiteConfiguration}'{planText}. Consider specifying it as Test Suite ID instead using the 'id' setting in the configuration file or using the #1234 format.");
                        }

                        throw new BelroDorException(ErrorCode.TestSuiteNotFound,
                            $"Could not find Test Suite '{testSuiteConfiguration}'{planText}.");
                    }
                }

                return testSuite;
            }

            if (testSuiteConfiguration.Id.HasValue)
            {
                return OpenFromId(testSuiteConfiguration.Id.Value);
            }

            if (testSuiteConfiguration.TitleSearch != null)
            {
                return CreateOrGetTestSuite(testSuiteConfiguration.TitleSearch);
            }

            if (testSuiteConfiguration.Path != null)
            {
                // A path of exactly "/" is kept as the single root element. Any other path is
                // broken by Splitter at each '/', and each resulting element is resolved in turn
                // below.
                var suiteNames = (testSuiteConfiguration.Path == SuitePathSeparator.ToString() ? new[] { SuitePathSeparator.ToString() } : Splitter.Split(testSuiteConfiguration.Path, SuitePathSeparator)).ToArray();
                if (suiteNames.Length == 0)
                    throw new BelroDorConfigurationException(ConfigErrorCode.NoPathElements, "There are no elements in Test Suite path '" + testSuiteConfiguration.Path + "'.");

                // The first element is searched among the plan root's direct children. A "#id" or
                // "/" first element skips that filter. Each following element is then searched
                // among the children of the suite resolved just before it.
                var parentSuite = CreateOrGetTestSuite(suiteNames[0], isRoot: true);
                foreach (var suiteName in suiteNames.Skip(1))
                    parentSuite = CreateOrGetTestSuite(suiteName, parentSuite);

                return parentSuite;
            }

            throw new InvalidOperationException("Invalid Test Suite configuration");
        }

        /// <summary>
        /// Returns every suite of the plan, wrapped without test case IDs. A cached list is copied
        /// into a new array, so callers can iterate it while AddTestSuiteToCache appends to the
        /// shared bag.
        /// </summary>
        private TestSuiteWrapper[] GetAllTestSuitesForPlanInternal(TestPlanIdentifier testPlanId)
        {
            // Check cache first
            if (_testPlanSuitesCache.TryGetValue(testPlanId, out var cachedSuites))
            {
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"Plan Suites cache hit: {testPlanId}");
                return cachedSuites.ToArray();
            }

            _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"ADO:GetTestSuitesForPlan({testPlanId})");

            TestSuiteWrapper[] suites;
            try
            {
                // One call fetches the whole plan. Test case IDs are not loaded here; the suite
                // lookups call EnsureTestCaseIdsLoaded when loadTestCaseIds is set.
                suites = _testPlanHttpClient.GetTestSuitesForPlan(_settings.RemoteProjectName, testPlanId.GetExistingNumericId())
                    .Select(testSuite => InitializeTestSuiteWrapper(testSuite, loadTestCaseIds: false))
                    .ToArray();
            }
            catch (Exception ex) when (!(ex is BelroDorException) && ex.IsNormalError())
            {
                throw new BelroDorIntegrationException(ErrorCode.TestSuiteSearchFailed,
                    $"Unable to retrieve Test Suites of the Test Plan #{testPlanId}", ex);
            }

            // Store in cache
            if (_testPlanSuitesCache.TryAdd(testPlanId, new SuiteCollection(suites)))
            {
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"Plan Suites cache store: {testPlanId}/({String.Join(",", suites.Select(s => s.Id))})");
            }

            // Fill the suite cache too
            foreach (var suite in suites)
            {
                // TryAdd leaves existing single-suite entries untouched, including null entries
                // stored for IDs not found earlier in this plan and wrappers that already loaded
                // their test case IDs.
                if (_testSuiteCache.TryAdd((testPlanId, suite.Id.Value), suite))
                {
                    _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"Suite cache store: {testPlanId}/{suite.Id} (load test case IDs: {false})");
                }
            }

            return suites;
        }

        /// <summary>
        /// Keeps only requirement-based suites that carry a positive requirement ID.
        /// </summary>
        public ITestSuiteReader[] GetRequirementTestSuites(TestPlanIdentifier testPlanId)
        {
            var suites = GetAllTestSuitesForPlanInternal(testPlanId);

            return suites.Where(s => s.SuiteType == TestSuiteType.RequirementTestSuite && s.RequirementId > 0).Select(GetTestSuiteReader).ToArray();
        }

        public ITestSuiteReader[] GetTestSuites(TestPlanIdentifier testPlanId)
        {
            var suites = GetAllTestSuitesForPlanInternal(testPlanId);

            return suites.Select(GetTestSuiteReader).ToArray();
        }

        /// <summary>
        /// Returns all descendants of the given suites, excluding the given suites themselves. The
        /// set starts with the given suites and repeatedly adds every suite whose parent is already
        /// in the set, until a pass adds nothing. Example: with suite 10, its child 11 and
        /// grandchild 12, the set grows {10} → {10,11} → {10,11,12}, stops, and the result is
        /// {11,12}.
        /// </summary>
        public ITestSuiteReader[] GetSubSuitesFor(TestPlanIdentifier testPlanId, ITestSuiteReader[] suites)
        {
            var allSuites = GetAllTestSuitesForPlanInternal(testPlanId);

            var subSuites = new HashSet<TestSuiteWrapper>(allSuites.Where(sub => suites.Any(s => s.Id.GetExistingNumericId() == sub.Id)));
            int prevCount = 0;
            while (subSuites.Count > prevCount)
            {
                prevCount = subSuites.Count;

                // The HashSet ignores suites that are already present, so the count stops growing
                // once no new children are found, which ends the loop.
                subSuites.AddRange(allSuites.Where(sub => sub.ParentSuiteId != null && subSuites.Any(s => s.Id == sub.ParentSuiteId)));
            }

            subSuites.RemoveWhere(sub => suites.Any(s => s.Id.GetExistingNumericId() == sub.Id));


            return subSuites.Select<TestSuiteWrapper, ITestSuiteReader>(GetTestSuiteReader).ToArray();
        }

        /// <summary>
        /// Keeps only the ID and name of each configuration assigned to the suite.
        /// </summary>
        public TestRunConfiguration[] GetAssignedConfigurations(ITestSuiteReader testSuite)
        {
            return testSuite.GetAssignedConfigurations().Select(c =>
                new TestRunConfiguration(c.Id, c.Name)
            ).ToArray();
        }

        /// <summary>
        /// Single-suite cache keyed by plan and suite ID. A null value records that the suite was
        /// not found in that plan, so repeated probes of that plan for the same ID are answered
        /// from the cache.
        /// </summary>
        private readonly ConcurrentDictionary<(TestPlanIdentifier PlanId, int SuiteId), TestSuiteWrapper> _testSuiteCache = new ConcurrentDictionary<(TestPlanIdentifier PlanId, int SuiteId), TestSuiteWrapper>();
        /// <summary>
        /// Full suite lists per plan. The ConcurrentBag lets AddTestSuiteToCache append new suites
        /// without replacing the collection, while DeleteTestSuite swaps in a filtered copy.
        /// </summary>
        private readonly ConcurrentDictionary<TestPlanIdentifier, SuiteCollection> _testPlanSuitesCache = new ConcurrentDictionary<TestPlanIdentifier, SuiteCollection>();
        /// <summary>
        /// Counts by-name lookups across all plans and is never reset, updated with Interlocked so
        /// concurrent lookups each count once.
        /// </summary>
        private int _byNameFindCounter = 0;
        private const int PopulateFullPlanSuiteCacheAfter = 5;

        /// <summary>
        /// With a plan, the search runs in that plan, and the plan object is fetched lazily, only
        /// if the filter asks for it. Without a plan, every plan is searched and exactly one match
        /// overall is required; matches in several plans throw and list the plan names.
        /// </summary>
        private TestSuiteWrapper FindTestSuiteByName(string name, TestPlanIdentifier planId = null, bool loadTestCaseIds = true, Func<TestSuiteWrapper, Func<TestPlan>, bool> filterFunc = null)
        {
            if (planId != null)
            {
                var plan = new Lazy<TestPlan>(() => GetTestPlanById(planId)); // Only fetch the plan when necessary (if filterFunc uses it)
                return FindTestSuiteByNameInPlan(name, planId, loadTestCaseIds, () => plan.Value, filterFunc);
            }

            _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, "ADO:GetTestPlans() via FindTestSuiteByName");
            // Every plan is searched even after a match has been found, because a second match in
            // another plan must be detected and reported.
            var testSuites = _testPlanHttpClient.GetTestPlans(_settings.RemoteProjectName)
                .Select(testPlan =>
                    (TestPlan: testPlan,
                        TestSuite: FindTestSuiteByNameInPlan(name, testPlan.Identifier(),
                            loadTestCaseIds: loadTestCaseIds,
                            planGetter: () => testPlan, filterFunc)
                    )).Where(s => s.TestSuite != null).ToArray();

            if (testSuites.Length == 0)
                return null;
            if (testSuites.Length == 1)
                return testSuites[0].TestSuite;

            throw new BelroDorException(ErrorCode.MultipleTestSuitesWithTheSameName, "Unable to load Test Suite '" + name + "' because it has been found in multiple Test Plans: " + string.Join(", ", testSuites.Select(s => s.TestPlan.Name)) + ". Please specify the Test Plan using the 'testPlan' setting in the configuration.");
        }

        /// <summary>
        /// With a plan, only that plan is checked. Otherwise plans are probed in the order the
        /// client returns them, and the first plan containing the ID wins. Not-found results in the
        /// other plans are logged only at diagnostic level.
        /// </summary>
        private TestSuiteWrapper FindTestSuiteById(int suiteId, TestPlanIdentifier planId = null, bool loadTestCaseIds = true)
        {
            if (planId != null)
                return FindTestSuiteByIdInPlan(suiteId, planId, loadTestCaseIds);

            _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, "ADO:GetTestPlans() via FindTestSuiteById");
            foreach (var testPlan in _testPlanHttpClient.GetTestPlans(_settings.RemoteProjectName))
            {
                var testSuiteWrapper = FindTestSuiteByIdInPlan(suiteId, testPlan.Identifier(),
                    loadTestCaseIds: loadTestCaseIds,
                    ignoreNotFoundError: true);
                if (testSuiteWrapper != null)
                    return testSuiteWrapper;
            }

            return null;
        }

        /// <summary>
        /// A cache hit returns at once, loading test case IDs first when requested; a cached null
        /// is returned as null without asking the server again. On a miss the suite is fetched, and
        /// a not-found error, thrown directly or inside an AggregateException, becomes null. Other
        /// errors propagate, and nothing is cached for them.
        /// </summary>
        internal TestSuiteWrapper FindTestSuiteByIdInPlan(int suiteId, TestPlanIdentifier planId, bool loadTestCaseIds, bool ignoreNotFoundError = false)
        {
            // Check cache first
            if (_testSuiteCache.TryGetValue((planId, suiteId), out var suiteWrapper))
            {
                if (loadTestCaseIds)
                    suiteWrapper?.EnsureTestCaseIdsLoaded();
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"Suite cache hit: {planId}/{suiteId} (load test case IDs: {loadTestCaseIds})");

                return suiteWrapper;
            }


            TestSuiteWrapper LoadTestSuiteFromADO()
            {
                try
                {
                    _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"ADO:GetTestSuiteById({planId}, {suiteId})");
                    var existing = _testPlanHttpClient.GetTestSuiteById(_settings.RemoteProjectName, planId.GetExistingNumericId(), suiteId);

                    // Load all required data immediately for synchronization later on
                    return InitializeTestSuiteWrapper(existing, loadTestCaseIds);
                }
                catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is TestObjectNotFoundException))
                {
                    return null;
                }
                catch (TestObjectNotFoundException)
                {
                    return null;
                }
            }

            suiteWrapper = LoadTestSuiteFromADO();
            if (suiteWrapper == null)
            {
                // A failed lookup for an explicitly requested suite is logged verbosely; a probe
                // made while scanning plans is logged only at diagnostic level.
                if (!ignoreNotFoundError)
                    _tracer.LogVerbose($"Unable to load suite #{suiteId} from plan #{planId}.");
                else
                    _tracer.LogDiag(BelroDorTraceCategories.TestSuite, $"Attempt to find suite #{suiteId} in plan #{planId} failed.");
            }

            // Store in cache (even null, so we know the value has not been stored)
            _testSuiteCache[(planId, suiteId)] = suiteWrapper;
            _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"Suite cache store: {planId}/{suiteId} (load test case IDs: {loadTestCaseIds})");
            return suiteWrapper;
        }

        /// <summary>
        /// Collects the candidates either from the cached full suite list of the plan, with an
        /// exact and case-sensitive name match, or from a project-wide WIQL title query whose hits
        /// are each loaded in this plan. The filter is then applied, and more than one candidate
        /// passing it throws MultipleTestSuitesWithTheSameTitle.
        /// </summary>
        private TestSuiteWrapper FindTestSuiteByNameInPlan(string name, TestPlanIdentifier planId, bool loadTestCaseIds, Func<TestPlan> planGetter, Func<TestSuiteWrapper, Func<TestPlan>, bool> filterFunc = null)
        {
            int[] QueryTestSuiteIdsByName()
            {
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, "ADO:QueryByWiql(suite by name: " + name + ")");
                // The WIQL query covers the whole project, not this plan, and single quotes are
                // stripped from the name before it is embedded in the query.
                return _workItemTrackingClient.QueryByWiql(new Wiql
                {
                    Query = "SELECT [System.Id], [System.Title], [System.WorkItemType] FROM WorkItems WHERE System.TeamProject = @project AND [System.WorkItemType] = '" + _workItemTypes.TestSuite + "' AND [System.Title] = '" + name.Replace("'", "") + "'"
                }, _settings.RemoteProjectName).WorkItems.Select(wi => wi.Id).ToArray();
            }

            // After certain amount of queries on different suites in the same plan, preemptively load them all
            if (Interlocked.Increment(ref this._byNameFindCounter) >= PopulateFullPlanSuiteCacheAfter
                && !_testPlanSuitesCache.ContainsKey(planId))
                GetAllTestSuitesForPlanInternal(planId);

            // Since the counter is shared and never reset, from the fifth by-name lookup onward
            // any plan whose suite list is not yet cached gets fully loaded, and later searches in
            // that plan filter locally without WIQL.
            TestSuiteWrapper[] testSuites;
            if (_testPlanSuitesCache.TryGetValue(planId, out var cachedSuites))
            {
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, $"Plan Suites cache hit: {planId} for name '{name}'");
                testSuites = cachedSuites.Where(s => s.Name == name).ToArray();
            }
            else
            {
                // Hits that belong to other plans fail to load here; ignoreNotFoundError keeps
                // that quiet, and they are cached as null under this plan and dropped from the
                // candidates.
                testSuites = QueryTestSuiteIdsByName()
                    .Select(workItemId => FindTestSuiteByIdInPlan(workItemId, planId, loadTestCaseIds, true))
                    .Where(s => s != null).ToArray();
            }

            TestSuiteWrapper result = null;
            foreach (var testSuite in testSuites)
            {
                if (filterFunc == null || filterFunc(testSuite, planGetter))
                {
                    if (result == null)
                    {
                        result = testSuite;
                    }
                    else
                    {
                        throw new BelroDorException(ErrorCode.MultipleTestSuitesWithTheSameTitle, "There are multiple test suites with the specified title '" + name + "'. Try specifying the ID of the suite instead in #123 form.");
                    }
                }
            }

            // Test case IDs are loaded only for the single chosen suite, not for every candidate
            // that was examined.
            if (loadTestCaseIds)
                result?.EnsureTestCaseIdsLoaded();

            return result;
        }

        /// <summary>
        /// Static suites get a StaticTestSuite wrapper; every other suite type, such as
        /// requirement-based or query-based, gets a DynamicTestSuite wrapper.
        /// </summary>
        private TestSuiteWrapper InitializeTestSuiteWrapper(TestSuite testSuite, bool loadTestCaseIds)
        {
            if (((TestSuiteCreateParams)testSuite).SuiteType == global::Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestSuiteType.StaticTestSuite)
                return new StaticTestSuite(testSuite, _testManagementHttpClient, _testPlanHttpClient, this, loadTestCaseIds);

            return new DynamicTestSuite(testSuite, _testManagementHttpClient, _testPlanHttpClient, this, loadTestCaseIds);
        }

        /// <summary>
        /// Creates an unsaved static suite with a known parent ID in the given plan; nothing is
        /// sent to the server here.
        /// </summary>
        public StaticTestSuite CreateStaticTestSuite(int testPlanId, int parentSuiteId)
        {
            return new StaticTestSuite(_testManagementHttpClient, _testPlanHttpClient, this)
            {
                RemoteProjectName = _settings.RemoteProjectName,
                TestPlanId = testPlanId,
                ParentSuiteId = parentSuiteId,
            };
        }

        /// <summary>
        /// Same as the overload above, except that the parent ID is supplied later through the
        /// callback, for parents that may not exist on the server yet.
        /// </summary>
        private StaticTestSuite CreateStaticTestSuite(int testPlanId, Func<int> ensureParentSuiteId)
        {
            return new StaticTestSuite(_testManagementHttpClient, _testPlanHttpClient, this)
            {
                RemoteProjectName = _settings.RemoteProjectName,
                TestPlanId = testPlanId,
                EnsureParentSuiteId = ensureParentSuiteId,
            };
        }

        /// <summary>
        /// Anchors the relative path at the given reader by turning its suite ID and plan ID into
        /// an ID-based root configuration.
        /// </summary>
        public TestSuiteConfiguration GetSuiteConfigurationFromRelativePath(ITestSuiteReader rootSuite, string relativeSuitePath)
        {
            var rootConfig = new TestSuiteConfiguration
            {
                Id = rootSuite.Id.GetNumericId(),
                TestPlan = $"#{rootSuite.TestPlanId.GetNumericId()}",
            };

            return GetSuiteConfigurationFromRelativePath(rootConfig, relativeSuitePath);
        }

        /// <summary>
        /// Builds a path configuration that points to relativeSuitePath under the root. A root
        /// given by path is prefixed directly, a root given by ID becomes a "#id" element, and a
        /// root given by title is resolved on the server to its ID. The plan setting of the root is
        /// carried over.
        /// </summary>
        public TestSuiteConfiguration GetSuiteConfigurationFromRelativePath(TestSuiteConfiguration rootConfig, string relativeSuitePath)
        {
            if (rootConfig == null)
                throw new ArgumentNullException(nameof(rootConfig));
            if (relativeSuitePath == null)
                throw new ArgumentNullException(nameof(relativeSuitePath));

            // A relative path of "/" means the root itself, so the root configuration is returned
            // unchanged.
            if (relativeSuitePath == "/")
                return rootConfig;

            if (rootConfig.Path != null)
                relativeSuitePath = rootConfig.Path + "/" + relativeSuitePath;
            else if (rootConfig.Id.HasValue)
                relativeSuitePath = $"#{rootConfig.Id}/{relativeSuitePath}";
            else if (rootConfig.TitleSearch != null)
            {
                var root = GetTestSuiteReader(rootConfig, false);
                relativeSuitePath = $"#{root.Id.GetNumericId()}/{relativeSuitePath}";
            }

            // Example: root Id 7 and relative "Smoke/Login/" give "#7/Smoke/Login/", which is
            // trimmed to "#7/Smoke/Login". If only separators remain after trimming, the path
            // becomes "/", which is the plan's root suite.
            relativeSuitePath = relativeSuitePath.Trim(SuitePathSeparator);
            if (relativeSuitePath == string.Empty)
                relativeSuitePath = SuitePathSeparator.ToString();

            return new TestSuiteConfiguration
            {
                Path = relativeSuitePath,
                TestPlan = rootConfig.TestPlan,
            };
        }

        /// <summary>
        /// Returns null for a root suite. Path configurations are handled by text where possible:
        /// the last element is dropped, and a single title element has the plan root "/" as its
        /// parent. Otherwise the suite is loaded, and its parent ID is used. The plan setting is
        /// copied to the result.
        /// </summary>
        public TestSuiteConfiguration GetParentSuiteConfiguration(TestSuiteConfiguration suiteConfig)
        {
            if (suiteConfig == null)
                throw new ArgumentNullException(nameof(suiteConfig));

            TestSuiteConfiguration parent = null;
            if (suiteConfig.Path != null)
            {
                if (suiteConfig.Path == SuitePathSeparator.ToString())
                    return null;

                // Example: "Smoke/Login" splits into two elements and its parent is "Smoke".
                var elements = suiteConfig.Path.Split(SuitePathSeparator);
                if (elements.Length > 1)
                {
                    string parentSuitPath = String.Join(SuitePathSeparator.ToString(), elements.Take(elements.Length - 1));
                    // A leading separator leaves an empty parent: "/A" splits into "" and "A", and
                    // the empty join is turned into "/".
                    if (String.IsNullOrEmpty(parentSuitPath))
                        parentSuitPath = SuitePathSeparator.ToString();

                    parent = new TestSuiteConfiguration { Path = parentSuitPath };
                }
                else if (elements.Length == 1 && !elements[0].StartsWith("#"))
                    parent = new TestSuiteConfiguration { Path = SuitePathSeparator.ToString() };
            }

            // This point is reached for ID and title configurations and for a single "#id" path
            // element. If the suite cannot be loaded for any reason, the parent falls back to the
            // plan root "/".
            if (parent == null)
            {
                if (!TryGetTestSuiteReader(suiteConfig, loadTestCaseIds: false, out var suite))
                    parent = new TestSuiteConfiguration { Path = SuitePathSeparator.ToString() };
                else
                {
                    if (suite.IsRoot)
                        return null;

                    // The parent is addressed by its numeric ID, which avoids a title search when
                    // the parent is resolved later.
                    parent = new TestSuiteConfiguration { Id = suite.ParentSuiteId.GetNumericId() };
                }
            }

            parent.TestPlan = suiteConfig.TestPlan;

            return parent;
        }

        /// <summary>
        /// Appends to the plan's suite list only if that list is already cached; otherwise the list
        /// is fetched in full later and will contain the suite anyway. The single-suite cache is
        /// not touched here.
        /// </summary>
        internal void AddTestSuiteToCache(TestSuiteWrapper testSuiteWrapper)
        {
            if (_testPlanSuitesCache.TryGetValue(testSuiteWrapper.TestPlanIdentifier, out var suites))
            {
                suites.Add(testSuiteWrapper);
            }
        }

        /// <summary>
        /// Deletes the suite on the server and then drops it from both caches. The caches are
        /// updated only after the delete succeeds, because a failed delete throws before reaching
        /// them.
        /// </summary>
        public void DeleteTestSuite(TestSuiteIdentifier suiteId, TestPlanIdentifier planId)
        {
            int suiteNumericId;
            try
            {
                suiteNumericId = suiteId.GetExistingNumericId();
                _tracer.LogDiag(BelroDorTraceCategories.TestSuiteCache, () => $"ADO:DeleteTestSuite({planId}, {suiteId})");
                _testPlanHttpClient.DeleteTestSuite(_settings.RemoteProjectName, planId.GetExistingNumericId(), suiteNumericId);
            }
            catch (Exception ex) when (!(ex is BelroDorException) && ex.IsNormalError())
            {
                throw new BelroDorIntegrationException(ErrorCode.TestSuiteDeleteFailed, $"Unable to delete Test Suite #'{suiteId}' (plan: #{planId})", ex);
            }

            // Remove from cache
            _testSuiteCache.TryRemove((planId, suiteNumericId), out _);
            
            // Remove from plan cache if available
            if (_testPlanSuitesCache.TryGetValue(planId, out var suites) &&
                suites.FirstOrDefault(s => s.Id == suiteNumericId) != null)
            {
                // ConcurrentBag cannot remove items, so a filtered copy is built. TryUpdate swaps
                // it in only if the cached bag is still the one that was read; otherwise the
                // update is skipped.
                var newCollection = new SuiteCollection(suites.Where(s => s.Id != suiteNumericId));
                _testPlanSuitesCache.TryUpdate(planId, newCollection, suites);
            }
        }
    }
}

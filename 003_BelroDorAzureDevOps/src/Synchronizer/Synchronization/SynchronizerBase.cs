/*
 * Shared base for synchronizers that compare scenarios with test cases. It holds the collaborators
 * that subclasses use: settings, scenario services, test case manager, tracer, action detector and
 * formatter. The local side of a comparison is built from the Gherkin scenario (title, tags,
 * links, background and scenario steps, and outline parameters) and can then be hashed. The remote
 * side is parsed from an opened test case using a keyword parser for the scenario's Gherkin
 * dialect.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;


namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public abstract class SynchronizerBase
    {
        protected readonly SyncSettings _settings;
        /// <summary>
        /// Unlike the other fields it has no underscore prefix, and subclasses refer to it by this
        /// name.
        /// </summary>
        protected readonly ScenarioSyncServices ScenarioSyncServices;
        protected readonly TestCaseManager _testCaseManager;
        protected readonly BelroDorTracer _tracer;
        protected readonly ActionDetector _actionDetector;
        protected readonly TestCaseFormatter _testCaseFormatter;

        protected SynchronizerBase(SyncSettings settings, ScenarioSyncServices scenarioSyncServices, TestCaseManager testCaseManager, BelroDorTracer tracer, ActionDetector actionDetector, TestCaseFormatter testCaseFormatter)
        {
            _settings = settings;
            this.ScenarioSyncServices = scenarioSyncServices;
            _testCaseManager = testCaseManager;
            _tracer = tracer;
            _actionDetector = actionDetector;
            _testCaseFormatter = testCaseFormatter;
        }

        /// <summary>
        /// Opens an existing test case by id, turning ordinary errors into a BelroDorException that
        /// names the missing id; other exceptions pass through unchanged.
        /// </summary>
        protected ITestCaseSynchronizer OpenTestCaseSynchronizer(int testCaseId)
        {
            try
            {
                return _testCaseManager.Open(testCaseId);
            }
            catch (Exception ex) when (EventTracker.IsNormalError(ex))
            {
                throw new BelroDorException($"Unable to find existing test case #{testCaseId}", ex);
            }
        }

        /// <summary>
        /// Step order matters: background steps are added before scenario steps, matching how the
        /// scenario executes, so the resulting list and any hash computed from it depend on this
        /// order.
        /// </summary>
        protected TestCaseSourceData GetLocalTestCaseSource(ScenarioSyncContext scenarioSyncContext)
        {
            var testCaseSource = new TestCaseSourceData();
            testCaseSource.Title = scenarioSyncContext.Scenario.Keyword + ": " + scenarioSyncContext.Scenario.Name;
            testCaseSource.Tags = ScenarioSyncServices.GetTagData(scenarioSyncContext);
            testCaseSource.Links = ScenarioSyncServices.GetLinkData(scenarioSyncContext, _settings.WorkItemLinkPrefixes);
            //background

            var background = scenarioSyncContext.Feature.GetBackground();
            // Features without a background add no steps here.
            if (background != null)
            {
                // With PrefixBackgroundSteps set, each background step gets the background keyword
                // and ': ' as its prefix, so it can be told apart from scenario steps.
                testCaseSource.TestSteps.AddRange(background.Steps.Select(step => ScenarioSyncServices.GetStepData(step,
                    _settings.PrefixBackgroundSteps ? background.Keyword + ": " : null)));
            }

            //scenario
            testCaseSource.TestSteps.AddRange(scenarioSyncContext.Scenario.Steps.Select(step => ScenarioSyncServices.GetStepData(step)));

            // Parameter values are collected only for scenario outlines; otherwise ParamValues is
            // left at its default.
            if (scenarioSyncContext.IsScenarioOutline)
            {
                testCaseSource.ParamValues = ScenarioSyncServices.GetParamData(scenarioSyncContext);
            }

            return testCaseSource;
        }

        /// <summary>
        /// Static because the remote data depends only on the opened test case and the scenario's
        /// dialect.
        /// </summary>
        protected static TestCaseSourceData GetRemoteTestCaseSource(ScenarioSyncContext scenarioSyncContext, ITestCaseSynchronizer testCaseSynchronizer)
        {
            return testCaseSynchronizer.ParseSourceData(new KeywordParser(scenarioSyncContext.GherkinDialect));
        }

        /// <summary>
        /// The hash depends on the settings, so a change to those settings can change the hash even
        /// when the scenario is unchanged.
        /// </summary>
        protected TestCaseHash CalculateLocalTestCaseHash(TestCaseSourceData localTestCaseSource)
        {
            return localTestCaseSource.CalculateHash(_settings);
        }
    }
}

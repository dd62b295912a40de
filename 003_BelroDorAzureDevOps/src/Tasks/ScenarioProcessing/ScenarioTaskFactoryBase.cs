using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Utils;
using BoDi;
using BelroDor.AzureDevOps.Parsing;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    public abstract class ScenarioTaskFactoryBase : IScenarioTaskFactory
    {
        protected readonly TagServices TagServices;
        protected readonly IObjectContainer _container;

        protected ScenarioTaskFactoryBase(TagServices tagServices, IObjectContainer container, string processMethodLabel)
        {
            ProcessMethodLabel = processMethodLabel;
            TagServices = tagServices;
            _container = container;
        }

        public abstract IBelroDorTask CreateScenarioSynchronizationTask(TestCaseSyncContext testCaseSyncContext);

        public string ProcessMethodLabel { get; }

        /// <summary>
        /// Returns true with a ready task when the scenario is out of tag scope or filtered out;
        /// returns false with a null task so the caller builds the normal task.
        /// </summary>
        protected virtual bool HandleScopeAndFilter(TestCaseSyncContext testCaseSyncContext, out IBelroDorTask createdTask)
        {
            // Scope is checked before the filter, so a scenario failing both is counted as out of
            // scope, not as skipped.
            if (!TagServices.DoesSatisfyCondition(testCaseSyncContext.LocalTestCase, testCaseSyncContext.Settings.TagScope, true))
            {
                createdTask = OutOfScopeScenarioTask(testCaseSyncContext);
                return true;
            }

            if (!TagServices.DoesSatisfyCondition(testCaseSyncContext.LocalTestCase, testCaseSyncContext.Settings.TagFilter, true))
            {
                int? testCaseId = default;

                // A filtered-out but already linked scenario passes its test case id on, so the
                // skip can keep that test case in its suite.
                if (ShouldSyncExistingItems(testCaseSyncContext, out var linkId, out _))
                {
                    testCaseId = linkId;
                }

                createdTask = SkippedScenarioTask(testCaseSyncContext, testCaseId);
                return true;
            }

            createdTask = null;
            return false;
        }

        /// <summary>
        /// An unlinked scenario yields id 0 and a null prefix together with false; callers must
        /// check the return value before using the id.
        /// </summary>
        protected virtual bool ShouldSyncExistingItems(TestCaseSyncContext testCaseSyncContext, out int testCaseId, out string tagPrefix)
        {
            var testCaseLink = testCaseSyncContext.LocalTestCase.TestCaseLink;
            testCaseId = testCaseLink?.TestCaseId ?? 0;
            tagPrefix = testCaseLink?.LinkPrefix;
            return testCaseLink != null;
        }

        protected virtual IBelroDorTask OutOfScopeScenarioTask(TestCaseSyncContext testCaseSyncContext)
        {
            return _container.CreateWithResolvedArgs<OutOfScopeScenarioTask>(testCaseSyncContext);
        }

        protected virtual IBelroDorTask SkippedScenarioTask(TestCaseSyncContext testCaseSyncContext, int? testCaseId = null)
        {
            return _container.CreateWithResolvedArgs<SkippedScenarioTask>(testCaseSyncContext, testCaseId);
        }
    }
}

/*
 * Updates the test case already linked to a scenario through PushSynchronizer and registers it in
 * the static suite. When a branch tag prefix is configured and differs from the prefix of the
 * existing link, a handler runs before the test case is saved. If the test case has changes, the
 * handler marks the context to link to the branch and throws a retry exception. PushTaskFactory
 * then returns a LinkScenarioTask for the same scenario, and ScenarioTaskBase queues it.
 */
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    public class UpdateScenarioTask : ScenarioTaskBase
    {
        protected readonly PushSynchronizer _synchronizer;
        private readonly int _testCaseId;
        /// <summary>
        /// The prefix of the tag through which the scenario is linked; compared with the branch
        /// prefix.
        /// </summary>
        private readonly string _tagPrefix;
        private readonly BelroDorTracer _tracer;

        public UpdateScenarioTask(ScenarioSyncContext scenarioSyncContext, int testCaseId, string tagPrefix, PushSynchronizer synchronizer, BelroDorTracer tracer, IScenarioTaskFactory scenarioTaskFactory) : base(scenarioSyncContext, scenarioTaskFactory)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _synchronizer = synchronizer;
            _tracer = tracer;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"{Scenario.Name} => #{_testCaseId}", TraceHighlight.Normal);
            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            try
            {
                var onBeforeTestCaseSaveHandlers = new List<System.Action<ScenarioSyncContext>>();

                ConfigureBranchTag(context, onBeforeTestCaseSaveHandlers);

                // Returns false when nothing needed saving, which is reported as up-to-date rather
                // than as an error.
                var scenarioUpdated = _synchronizer.UpdateScenario(ScenarioSyncContext, _testCaseId, onBeforeTestCaseSaveHandlers);
                // Registration happens whether or not the test case changed, so up-to-date test
                // cases stay in the suite.
                RegisterTestCaseToTestSuite(context);

                if (scenarioUpdated)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Test case #{_testCaseId} updated.", TraceHighlight.Success);
                }
                else
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Test case #{_testCaseId} up-to-date.", TraceHighlight.Skipped);
                }
            }
            catch (BelroDorException)
            {
                // This also catches the retry exception from the branch handler, because it
                // derives from BelroDorException. The test case is kept in the suite and the
                // exception is rethrown for ScenarioTaskBase to handle.
                context.StaticTestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId);
                throw;
            }
        }

        private void ConfigureBranchTag(SynchronizationContext context, List<System.Action<ScenarioSyncContext>> onBeforeTestCaseSaveHandlers)
        {
            // Nothing is added when there is no branch prefix or when the scenario is already
            // linked with it.
            if (context.Settings.BranchTagPrefix == null || _tagPrefix == context.Settings.BranchTagPrefix)
                return;

            // we need to use different tags on the branch than on the trunk, so we force the creation of a new test case if this one exists on the trunk
            onBeforeTestCaseSaveHandlers.Add(scenarioSyncContext =>
            {
                // An unchanged test case can be saved through its trunk link without creating a
                // branch copy.
                if (!scenarioSyncContext.TestCaseSynchronizer.IsDirty)
                    return;

                _tracer.LogDebug($"Branch-tag: Test case needs to be updated on trunk => retry linking it to the branch");
                // Must be set before the throw; PushTaskFactory reads it to return a link task on
                // the retry.
                scenarioSyncContext.ShouldLinkToBranch = true;
                throw new RetryScenarioSynchronizationException();
            });
        }

        public override string ToString()
        {
            // For example, UpdateScenarioTask('Login', 42, 'tc').
            return $"{GetType().Name}('{Scenario.Name}', {_testCaseId}, '{_tagPrefix}')";
        }
    }
}

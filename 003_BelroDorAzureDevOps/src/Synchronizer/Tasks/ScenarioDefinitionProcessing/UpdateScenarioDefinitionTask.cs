using System;
using System.Collections.Generic;
using BoDi;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Pushes scenario changes to the linked test case.
    /// </summary>
    public class UpdateScenarioDefinitionTask : ScenarioDefinitionTaskBase
    {
        protected readonly PushSynchronizer _synchronizer;
        private readonly int _testCaseId;
        private readonly string _tagPrefix;
        private readonly BelroDorTracer _tracer;

        public UpdateScenarioDefinitionTask(ScenarioDefinitionContext scenarioDefinitionContext, int testCaseId, string tagPrefix, PushSynchronizer synchronizer, 
            BelroDorTracer tracer, IScenarioDefinitionTaskFactory scenarioDefinitionTaskFactory)
            : base(scenarioDefinitionContext, scenarioDefinitionTaskFactory)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _synchronizer = synchronizer;
            _tracer = tracer;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"{ScenarioDefinition.Name} => #{_testCaseId}", TraceHighlight.Normal);
            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            try
            {
                var onBeforeTestCaseSaveHandlers = new List<Action<ScenarioDefinitionContext>>();

                // Handlers run before the test case is saved and may abort the save by throwing.
                ConfigureBranchTag(context, onBeforeTestCaseSaveHandlers);

                bool testCaseChanged = _synchronizer.UpdateScenarioDefinition(_scenarioDefinitionContext, _testCaseId, onBeforeTestCaseSaveHandlers);

                // Registered even when unchanged, so the test case stays a suite member.
                RegisterTestCaseToTestSuite(context);

                if (testCaseChanged)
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
                // A failed update keeps the test case in the suite, and the error is rethrown to
                // Perform.
                context.TestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId);
                throw;
            }
        }

        private void ConfigureBranchTag(SynchronizationContext context, List<Action<ScenarioDefinitionContext>> onBeforeTestCaseSaveHandlers)
        {
            // Applies only when a branch prefix is configured and the scenario is linked through
            // another prefix, such as the trunk tag.
            if (context.Settings.BranchTagPrefix != null && _tagPrefix != context.Settings.BranchTagPrefix)
            {
                onBeforeTestCaseSaveHandlers.Add(scenarioDefinitionContext =>
                {
                    // A dirty trunk test case is not saved: the flag and the retry make the
                    // factory link the scenario to a new branch test case instead.
                    if (scenarioDefinitionContext.TestCaseSynchronizer.IsDirty)
                    {
                        _tracer.LogDebug("Branch-tag: Test case needs to be updated on trunk => retry linking it to the branch");
                        scenarioDefinitionContext.ShouldLinkToBranch = true;
                        throw new RetryScenarioDefinitionSynchronizationException();
                    }
                });
            }
        }

        public override string ToString()
        {
            return $"{GetType().Name}('{ScenarioDefinition.Name}', {_testCaseId}, '{_tagPrefix}')";
        }
    }
}

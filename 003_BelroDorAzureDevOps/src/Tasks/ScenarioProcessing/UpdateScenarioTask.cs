using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using System;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    /// <summary>
    /// Pushes a linked scenario to its existing remote test case, optionally redirecting the change
    /// to a branch link.
    /// </summary>
    public class UpdateScenarioTask : ScenarioTaskBase
    {
        protected readonly PushSynchronizer _synchronizer;
        private readonly int _testCaseId;
        private readonly string _tagPrefix;
        private readonly BelroDorTracer _tracer;

        public UpdateScenarioTask(TestCaseSyncContext testCaseSyncContext, int testCaseId, string tagPrefix, PushSynchronizer synchronizer, BelroDorTracer tracer, IScenarioTaskFactory scenarioTaskFactory)
            : base(testCaseSyncContext, scenarioTaskFactory)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _synchronizer = synchronizer;
            _tracer = tracer;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"{LocalTestCase.Name} => #{_testCaseId}");

            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            try
            {
                // Registered before the update is attempted, so the summary counts the test case
                // even if the update fails.
                context.SummaryAggregator.RegisterTestCaseUpdate(_testCaseId);

                var onBeforeTestCaseSaveHandlers = new List<Action<TestCaseSyncContext>>();
                ConfigureBranchTag(context, onBeforeTestCaseSaveHandlers);

                var isTestCaseUpdated = _synchronizer.UpdateScenario(TestCaseSyncContext, _testCaseId, onBeforeTestCaseSaveHandlers);

                RegisterTestCaseToTestSuite(context);

                if (isTestCaseUpdated)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Test case #{_testCaseId} updated.", TraceHighlight.Success);
                }
                else
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Test case #{_testCaseId} up-to-date.", TraceHighlight.Minor);
                }
            }
            catch (BelroDorException)
            {
                // On failure the test case stays in the static suite, because
                // RegisterTestCaseToTestSuite was not reached.
                context.StaticTestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId);
                throw;
            }
        }

        private void ConfigureBranchTag(SynchronizationContext context, List<Action<TestCaseSyncContext>> onBeforeTestCaseSaveHandlers)
        {
            // Applies only when branch tagging is configured and the scenario is linked with a
            // different prefix, meaning a trunk link.
            if (context.Settings.BranchTagPrefix != null
                                            && _tagPrefix != context.Settings.BranchTagPrefix)
            {
                onBeforeTestCaseSaveHandlers.Add((scenarioSyncContext) =>
                 {
                     // An unchanged trunk test case can stay shared; only a pending change forces
                     // the scenario onto a branch link.
                     if (!scenarioSyncContext.TestCaseSynchronizer.IsDirty)
                         return;

                     _tracer.LogVerbose("Branch-tag: Test case needs to be updated on trunk => retry linking it to the branch");

                     scenarioSyncContext.ShouldLinkToBranch = true;
                     // The exception aborts this save and signals a retry with ShouldLinkToBranch
                     // set.
                     throw new RetryScenarioSynchronizationException();
                 });
            }
        }

        public override string ToString()
        {
            return $"{GetType().Name}('{LocalTestCase.Name}', {_testCaseId}, '{_tagPrefix}')";
        }
    }
}

/*
 * Pushes a scenario's changes to its existing test case and then applies any source-file edits the
 * push queued. Synchronize registers the update in the summary, passes PushSynchronizer a list of
 * pre-save handlers and gets back whether the test case changed. Queued container edits are
 * applied and flushed unless local changes are disabled, and a change to the source alone still
 * counts as an update. The test case is then registered with the static suite, and either an
 * up-to-date warning or a success message is traced. When a branch tag prefix is configured and
 * differs from this task's prefix, a pre-save handler turns a pending change into a retry that
 * links the scenario to the branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    public class UpdateLocalTestCaseTask : ScenarioTaskBase
    {
        protected readonly PushSynchronizer _synchronizer;
        private readonly TestCaseIdentifier _testCaseId;
        private readonly string _tagPrefix;
        private readonly BelroDorTracer _tracer;

        public UpdateLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix, PushSynchronizer synchronizer, BelroDorTracer tracer, ILocalTestCaseTaskFactory localTestCaseTaskFactory)
            : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Updated)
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
                // Registered first, before anything below can throw.
                context.SummaryAggregator.RegisterTestCaseUpdate(_testCaseId);

                var onBeforeTestCaseSaveHandlers = new List<Action<TestCaseSyncContext>>();

                ConfigureBranchTag(context, onBeforeTestCaseSaveHandlers);

                // Retry and conflict exceptions also derive from BelroDorException, so any of them
                // leaving this call passes through the catch below, which keeps the test case in
                // the suite before rethrowing.
                var isTestCaseUpdated = _synchronizer.UpdateScenario(TestCaseSyncContext, _testCaseId, onBeforeTestCaseSaveHandlers);

                var testCaseUpdatedMessage = "Test case #" + _testCaseId + " updated.";

                if (TestCaseSyncContext.LocalTestCaseContainerUpdateActions.Any())
                {
                    // Null labels are dropped and duplicates merged; for example, labels "tags",
                    // "tags" and null give "tags".
                    var updatedAreas = string.Join(", ", TestCaseSyncContext.LocalTestCaseContainerUpdateActions
                        .Select(item => item.label)
                        .Where(label => label != null)
                        .Distinct());

                    var localContainerUpdatedMessage = TestCaseSyncContext.SourceFile.ProjectRelativePath +
                                                       ": " + updatedAreas;

                    // With local changes disabled, the queued edits are only announced, not
                    // applied, and isTestCaseUpdated keeps the value the push returned.
                    if (context.Settings.DisableLocalChanges)
                    {
                        context.Tracer.TraceTaskMessage(this, "Updating " + localContainerUpdatedMessage + "...", TraceHighlight.Info);
                        context.Tracer.TraceTaskDoneMessage(this, "Skipped because local changes were disabled.", TraceHighlight.Warning);
                    }
                    else
                    {
                        UpdateLocalTestCaseContainerWithActions(context);
                        FlushLocalTestCaseContainerUpdater(context);

                        var fullSourceMessage = "Updated " + localContainerUpdatedMessage;

                        // When both changed, the source update is traced on its own and the final
                        // message stays about the test case; when only the source changed, its
                        // message replaces the test case message.
                        if (isTestCaseUpdated)
                        {
                            _tracer.TraceTaskDoneMessage(this, fullSourceMessage, TraceHighlight.Success);
                        }
                        else
                        {
                            testCaseUpdatedMessage = fullSourceMessage;
                            isTestCaseUpdated = true;
                        }
                    }
                }


                // Registration happens whether or not anything changed, so an up-to-date test case
                // stays in the suite.
                RegisterTestCaseToTestSuite(context);

                if (!isTestCaseUpdated)
                {
                    TraceUpToDate(context, "Test case #" + _testCaseId + " up-to-date.");
                    return;
                }


                context.Tracer.TraceTaskDoneMessage(this, testCaseUpdatedMessage,
                    TraceHighlight.Success);
            }
            catch (BelroDorException)
            {
                // On failure the existing test case is kept in the static suite; the exception is
                // rethrown so that Perform can classify it.
                context.StaticTestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId);
                throw;
            }
        }

        private void ConfigureBranchTag(SynchronizationContext context, List<Action<TestCaseSyncContext>> onBeforeTestCaseSaveHandlers)
        {
            // The handler is added only when a branch prefix is set and differs from this task's
            // tag prefix; a null branch prefix disables this check.
            if (context.Settings.BranchTagPrefix != null && _tagPrefix != context.Settings.BranchTagPrefix)
            {
                onBeforeTestCaseSaveHandlers.Add(scenarioSyncContext =>
                {
                    // Only a test case with pending changes is diverted. Setting
                    // ShouldLinkToBranch before throwing makes the factory's
                    // ShouldSyncExistingItems return false, so the retried task links the scenario
                    // instead of updating it.
                    if (scenarioSyncContext.TestCaseSynchronizer.IsDirty)
                    {
                        _tracer.LogVerbose(
                            "Branch-tag: Test case needs to be updated on trunk => retry linking it to the branch");
                        scenarioSyncContext.ShouldLinkToBranch = true;
                        throw new RetryScenarioSynchronizationException();
                    }
                });
            }
        }

        public override string ToString()
        {
            // Shows the task's type, scenario name, test case ID and tag prefix wherever the task
            // is printed.
            return $"{GetType().Name}('{LocalTestCase.Name}', {_testCaseId}, '{_tagPrefix}')";
        }
    }
}

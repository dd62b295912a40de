using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Integration.TestCaseManagement;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    /// <summary>
    /// Pushes changes of a scenario already linked to a remote test case. Initialize points the
    /// context at this scenario's container. Synchronize registers the update, adds a branch-tag
    /// check to the before-save handlers and updates the remote item through PushSynchronizer. It
    /// then applies and flushes the queued source file actions unless local changes are disabled,
    /// and registers the test case in the remote scope. A concurrent server update or a needed
    /// branch relink becomes RetryScenarioSynchronizationException, and any BelroDorException first
    /// protects the remote test case from removal.
    /// </summary>
    public class UpdateLocalTestCaseTask : ScenarioTaskBase
    {
        protected readonly PushSynchronizer _synchronizer;
        private readonly TestCaseIdentifier _testCaseId;
        private readonly string _tagPrefix;
        private readonly BelroDorTracer _tracer;

        public UpdateLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix, PushSynchronizer synchronizer,
            BelroDorTracer tracer, ILocalTestCaseTaskFactory localTestCaseTaskFactory)
            : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Updated)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _synchronizer = synchronizer;
            _tracer = tracer;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            // Needed because the container helpers in ScenarioTaskBase read
            // context.LocalTestCaseContainer, not the sync context.
            context.LocalTestCaseContainer = TestCaseSyncContext.LocalTestCaseContainer;
            context.Tracer.TraceTaskStartMessage(this, $"{LocalTestCase.Name} => #{_testCaseId}");
            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            try
            {
                // Registered before the remote update; UpdateScenario unregisters it again when a
                // lock conflict turns into a retry.
                context.SummaryAggregator.RegisterTestCaseUpdate(_testCaseId);

                // sync
                var onBeforeTestCaseSaveHandlers = new List<Action<TestCaseSyncContext>>();
                ConfigureBranchTag(context, onBeforeTestCaseSaveHandlers);
                var isScenarioUpdated = UpdateScenario(context, onBeforeTestCaseSaveHandlers);

                // update local test case feature file with custom tag
                var taskSummaryMessage = $"{TestCaseSyncContext.TargetTerm.Capital} #{_testCaseId} updated.";
                if (TestCaseSyncContext.LocalTestCaseContainerUpdateActions.Any())
                {
                    // Null labels are dropped and duplicates collapsed, so labels "tag", null,
                    // "tag" print as just "tag".
                    var labelList = TestCaseSyncContext.LocalTestCaseContainerUpdateActions.Select(item => item.Label).Where(label => label != null).Distinct();
                    var labelString = string.Join(", ", labelList);
                    var updateMessage = $"{TestCaseSyncContext.SourceFile.ProjectRelativePath}: {labelString}";
                    // With local changes disabled, the actions are only traced, not run, and
                    // isScenarioUpdated keeps the remote result.
                    if (context.Settings.DisableLocalChanges)
                    {
                        context.Tracer.TraceTaskMessage(this, $"Updating {updateMessage}...", TraceHighlight.LightImportant);
                        context.Tracer.TraceTaskDoneMessage(this, $"Skipped because local changes were disabled.", TraceHighlight.Subtle);
                    }
                    else
                    {
                        UpdateLocalTestCaseContainerWithActions(context);
                        FlushLocalTestCaseContainerUpdater(context);

                        var partSummaryMessage = $"Updated {updateMessage}";
                        // If the remote item also changed, the file update gets its own summary
                        // line and the remote message follows. Otherwise the file update becomes
                        // the task summary, and the scenario counts as updated.
                        if (isScenarioUpdated)
                        {
                            _tracer.TraceTaskDoneMessage(this, $"Updated {updateMessage}", TraceHighlight.SummaryLine);
                        }
                        else
                        {
                            taskSummaryMessage = partSummaryMessage;
                            isScenarioUpdated = true;
                        }
                    }
                }

                // Reached only after both updates succeed; on an exception the catch below
                // protects the id instead.
                RegisterTestCaseToRemoteScope(context);

                if (isScenarioUpdated)
                {
                    context.Tracer.TraceTaskDoneMessage(this, taskSummaryMessage, TraceHighlight.SummaryLine);
                }
                else
                {
                    TraceUpToDate(context, $"{TestCaseSyncContext.TargetTerm.Capital} #{_testCaseId} up-to-date.");
                }
            }
            catch (BelroDorException)
            {
                // Protects the remote test case from removal when the update fails, then rethrows
                // so ScenarioTaskBase can classify the error.
                context.RemoteScopeManager.DoNotRemoveTestCase(_testCaseId, TestCaseSyncContext);
                throw;
            }
        }

        private bool UpdateScenario(SynchronizationContext context, List<Action<TestCaseSyncContext>> onBeforeTestCaseSaveHandlers)
        {
            try
            {
                return _synchronizer.UpdateScenario(TestCaseSyncContext, _testCaseId, onBeforeTestCaseSaveHandlers);
            }
            catch (TestCaseAlreadyUpdatedOnServerException ex)
            {
                // Undoes the registration made in Synchronize, so the retried task starts
                // unregistered.
                context.SummaryAggregator.UnRegisterTestCaseUpdate(_testCaseId);
                context.Tracer.TraceInformation(
                    $"Lock error: {TestCaseSyncContext.TargetTerm.Capital} #{_testCaseId} has been updated during the synchronization process. Retrying...");
                context.Tracer.LogVerbose("Remote lock error", ex);
                throw new RetryScenarioSynchronizationException();
            }
        }

        /// <summary>
        /// Adds a before-save handler only when a branch prefix exists and differs from the
        /// scenario's current tag prefix. For requirements, only the requirement branch prefix is
        /// used, and a null value disables the check. For example, with branch prefix "b" and
        /// current prefix "tc", a changed item is marked for branch linking and retried.
        /// </summary>
        private void ConfigureBranchTag(SynchronizationContext context, List<Action<TestCaseSyncContext>> onBeforeTestCaseSaveHandlers)
        {
            var branchTagPrefix = context.Settings.BranchTagPrefix;
            if (TestCaseSyncContext.IsRequirement)
            {
                branchTagPrefix = TestCaseSyncContext.RequirementSynchronization.BranchTagPrefix;
            }

            if (branchTagPrefix != null && _tagPrefix != branchTagPrefix)
            {
                onBeforeTestCaseSaveHandlers.Add((scenarioSyncContext) =>
                {
                    // An item with no pending changes is saved as is; only a dirty one is sent
                    // back to be linked to the branch, through PushTaskFactory's
                    // ShouldLinkToBranch check.
                    if (!scenarioSyncContext.TestCaseSynchronizer.IsDirty) return;
                    _tracer.LogVerbose($"Branch-tag: {TestCaseSyncContext.TargetTerm.Capital} needs to be updated on trunk => retry linking it to the branch");
                    scenarioSyncContext.ShouldLinkToBranch = true;
                    throw new RetryScenarioSynchronizationException();
                });
            }
        }

        public override string ToString() => $"{GetType().Name}('{LocalTestCase.Name}', {_testCaseId}, '{_tagPrefix}')";
    }
}

/*
 * Pushes an update of the test case identified by _testCaseId from the local scenario. It then
 * applies any queued local container edits, registers the test case with its suite and traces one
 * closing message. Synchronize drives the flow: ConfigureBranchTag may add a pre-save hook, and
 * UpdateScenario passes the hooks to the push synchronizer. A server-side concurrent edit or a
 * dirty test case under a differing branch tag both end in RetryScenarioSynchronizationException.
 * ILocalTestCaseTaskFactory supplies the base class with a label and a way to build local
 * synchronization tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.ScenarioProcessing
{
    public interface ILocalTestCaseTaskFactory
    {
        string ProcessMethodLabel { get; }
        IBelroDorTask CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext testCaseSyncContext);
    }

    public class UpdateLocalTestCaseTask : ScenarioTaskBase
    {
        protected readonly PushSynchronizer _synchronizer;
        private readonly TestCaseIdentifier _testCaseId;
        /// <summary>
        /// Compared with the configured BranchTagPrefix; a mismatch installs the branch-tag
        /// pre-save hook.
        /// </summary>
        private readonly string _tagPrefix;
        private readonly BelroDorTracer _tracer;

        public UpdateLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix, PushSynchronizer synchronizer, BelroDorTracer tracer, ILocalTestCaseTaskFactory localTestCaseTaskFactory) :
            base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Updated)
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
                // Registered before the push; UpdateScenario unregisters it on a lock conflict so
                // the retried attempt can register it again.
                context.SummaryAggregator.RegisterTestCaseUpdate(_testCaseId);

                var onBeforeTestCaseSaveHandlers = new List<Action<TestCaseSyncContext>>();
                ConfigureBranchTag(context, onBeforeTestCaseSaveHandlers);

                // This result, together with any local container updates, decides whether a done
                // message or an up-to-date message is traced at the end.
                var tracerMessageSent = UpdateScenario(context, onBeforeTestCaseSaveHandlers);

                var message = $"Test case #{_testCaseId} updated.";

                if (TestCaseSyncContext.LocalTestCaseContainerUpdateActions.Any())
                {
                    // Null labels are dropped and duplicates kept once, e.g. labels "Tags", null,
                    // "Tags", "Title" give "<path>: Tags, Title".
                    var updatedParts = TestCaseSyncContext.SourceFile.ProjectRelativePath + ": " + string.Join(", ",
                                           TestCaseSyncContext.LocalTestCaseContainerUpdateActions.Select(item => item.Item1).Where(label => label != null).Distinct());
                    // With local changes disabled the queued actions are only reported, neither
                    // applied nor flushed, and tracerMessageSent keeps its value.
                    if (context.Settings.DisableLocalChanges)
                    {
                        context.Tracer.TraceTaskMessage(this, "Updating " + updatedParts + "...", TraceHighlight.Info);
                        context.Tracer.TraceTaskDoneMessage(this, "Skipped because local changes were disabled.", TraceHighlight.Warning);
                    }
                    else
                    {
                        UpdateLocalTestCaseContainerWithActions(context);
                        FlushLocalTestCaseContainerUpdater(context);

                        var updatedMessage = $"Updated {updatedParts}";
                        // If the push already produced a message, the local update is traced on
                        // its own; otherwise it replaces the default text, so only one done
                        // message is traced at the end.
                        if (tracerMessageSent)
                            _tracer.TraceTaskDoneMessage(this, updatedMessage);
                        else
                        {
                            message = updatedMessage;
                            tracerMessageSent = true;
                        }
                    }
                }

                RegisterTestCaseToTestSuite(context);

                if (tracerMessageSent)
                    context.Tracer.TraceTaskDoneMessage(this, message);
                else
                    TraceUpToDate(context, $"Test case #{_testCaseId} up-to-date.");
            }
            catch (BelroDorException)
            {
                // On any BelroDorException the optional static suite synchronizer is told not to
                // remove this test case before the exception is rethrown.
                context.StaticTestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId);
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
                // Undoes the registration made at the start of Synchronize, since the retry runs
                // the update again.
                context.SummaryAggregator.UnRegisterTestCaseUpdate(_testCaseId);
                context.Tracer.TraceInformation($"Lock error: Test Case #{this._testCaseId} has been updated during the synchronization process. Retrying...");
                context.Tracer.LogVerbose("Remote lock error", ex);
                throw new RetryScenarioSynchronizationException();
            }
        }

        private void ConfigureBranchTag(SynchronizationContext context, List<Action<TestCaseSyncContext>> onBeforeTestCaseSaveHandlers)
        {
            // A null BranchTagPrefix setting disables the hook, as does a task prefix equal to it.
            if (context.Settings.BranchTagPrefix != null && _tagPrefix != context.Settings.BranchTagPrefix)
            {
                onBeforeTestCaseSaveHandlers.Add(scenarioSyncContext =>
                {
                    // A clean test case passes through; a dirty one would need saving on trunk, so
                    // the hook flags ShouldLinkToBranch and aborts with a retry instead of letting
                    // the save happen.
                    if (!scenarioSyncContext.TestCaseSynchronizer.IsDirty)
                        return;

                    _tracer.LogVerbose("Branch-tag: Test case needs to be updated on trunk => retry linking it to the branch");
                    scenarioSyncContext.ShouldLinkToBranch = true;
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

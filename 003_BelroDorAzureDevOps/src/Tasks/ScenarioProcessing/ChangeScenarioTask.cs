/*
 * Pulls remote changes into one local scenario that is already linked to a test case. The pull
 * synchronizer returns an optional updater action, which is applied to the local container. The
 * container is then flushed, the test case is registered in the test suite and the source is
 * parsed again. A source that no longer parses is only traced as a warning. If a BelroDorException
 * escapes, the linked test case is marked to be kept in the static test suite before the exception
 * is rethrown.
 */
using System;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing;

[BelroDorTask(4)]
public class ChangeScenarioTask : ScenarioTaskBase
{
    private readonly TestCaseIdentifier _testCaseId;
    private readonly string _tagPrefix;
    private readonly PullSynchronizer _synchronizer;
    private readonly LocalTestCaseContainerParserProvider _parserProvider;

    public ChangeScenarioTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix, ILocalTestCaseTaskFactory localTestCaseTaskFactory, PullSynchronizer synchronizer, LocalTestCaseContainerParserProvider parserProvider)
        : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Changed)
    {
        _testCaseId = testCaseId;
        _tagPrefix = tagPrefix;
        _synchronizer = synchronizer;
        _parserProvider = parserProvider;
    }

    protected override bool Initialize(SynchronizationContext context)
    {
        context.Tracer.TraceTaskStartMessage(this, $"#{_testCaseId} => {LocalTestCase.Name}");
        return true;
    }

    protected override void Synchronize(SynchronizationContext context)
    {
        try
        {
            // A null action means there is nothing to pull; the && then skips the update, and
            // anyChanges stays false.
            Action<ILocalTestCaseContainerUpdater> updaterAction = _synchronizer.ChangeScenario(TestCaseSyncContext, _testCaseId);

            bool anyChanges = updaterAction != null &&
                              UpdateLocalTestCaseContainer(context, updaterAction);

            // Flushing, suite registration and the parse check run even when no changes were
            // pulled.
            FlushLocalTestCaseContainerUpdater(context);

            RegisterTestCaseToTestSuite(context);

            CheckLocalTestCaseContainer(context);

            if (anyChanges)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Changes pulled.");
            }
            else
            {
                TraceUpToDate(context, "No changes to pull.");
            }
        }
        catch (BelroDorException)
        {
            // The suite synchronizer is set on the context only when a remote test suite is
            // configured, hence the null-conditional call. This keeps the failing scenario's test
            // case in the suite.
            context.StaticTestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId);
            throw;
        }
    }

    private void CheckLocalTestCaseContainer(SynchronizationContext context)
    {
        CheckLocalTestCaseContainer(context, _parserProvider, (ex, args) =>
        {
            // This task traces a warning here, whereas the link task throws, so a source broken by
            // pulled changes does not fail the pull.
            context.Tracer.TraceWarning($"Source file '{args.SourceFile.ProjectRelativePath}' has became invalid after the changes. Please check and correct the file and perform a push operation.", ex);
            return true;
        });
    }

    public override string ToString()
    {
        return $"{GetType().Name}('{LocalTestCase.Name}', {_testCaseId}, '{_tagPrefix}')";
    }
}

/*
 * Creates a new remote test case for a local scenario that has none and records the link in the
 * local source. After the push synchronizer links the scenario, queued updater actions are applied
 * and flushed, the test case is registered in the test suite, and the source is parsed again.
 * Initialize declines the task when local changes are disabled or the container offers no updater,
 * because the link must be written locally. Unlike the pull-side change task, a source that no
 * longer parses makes this task fail.
 */
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing;

public class LinkLocalTestCaseTask : ScenarioTaskBase
{
    protected readonly PushSynchronizer _synchronizer;
    private readonly string _tagPrefix;
    private readonly LocalTestCaseContainerParserProvider _parserProvider;

    public LinkLocalTestCaseTask(string tagPrefix, TestCaseSyncContext testCaseSyncContext, PushSynchronizer synchronizer, ILocalTestCaseTaskFactory localTestCaseTaskFactory, LocalTestCaseContainerParserProvider parserProvider) 
        : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Linked)
    {
        _tagPrefix = tagPrefix;
        _synchronizer = synchronizer;
        _parserProvider = parserProvider;
    }

    protected override bool Initialize(SynchronizationContext context)
    {
        context.Tracer.TraceTaskStartMessage(this, $"{LocalTestCase.Name} => link to new test case");
        // Checked before the updater, so a run with local changes disabled reports that reason
        // even for containers that cannot be modified.
        if (context.Settings.DisableLocalChanges)
        {
            context.Tracer.TraceTaskDoneMessage(this, "Skipped because local changes were disabled.", TraceHighlight.Neutral);
            return false;
        }

        if (LocalTestCaseContainer.Updater == null)
        {
            context.Tracer.TraceTaskDoneMessage(this, "Skipped because the local test case does not support modifications. Link the local test case to a new Azure DevOps Test Case manually.", TraceHighlight.Neutral);
            return false;
        }
        return true;
    }

    protected override void Synchronize(SynchronizationContext context)
    {
        // The returned identifier is used only in the final trace message.
        TestCaseIdentifier testCaseId = _synchronizer.LinkScenario(TestCaseSyncContext, _tagPrefix);

        UpdateLocalTestCaseContainerWithActions(context);
        FlushLocalTestCaseContainerUpdater(context);

        RegisterTestCaseToTestSuite(context);

        CheckLocalTestCaseContainer(context);

        context.Tracer.TraceTaskDoneMessage(this, $"Linked to test case #{testCaseId}");
    }

    private void CheckLocalTestCaseContainer(SynchronizationContext context)
    {
        CheckLocalTestCaseContainer(context, _parserProvider, (ex, args) =>
        {
            // Throwing from the callback turns a parse failure into a task error, with the parse
            // exception kept as the inner exception.
            throw new BelroDorException($"Source file '{args.SourceFile.ProjectRelativePath}' has became invalid after the changes. Please check and correct the file manually.", ex);
        });
    }

    public override string ToString()
    {
        return GetType().Name + "('" + LocalTestCase.Name + "', '" + _tagPrefix + "')";
    }
}

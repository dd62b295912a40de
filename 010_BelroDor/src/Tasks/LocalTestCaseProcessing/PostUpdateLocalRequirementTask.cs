/*
 * Finishes one requirement's push by calling PushSynchronizer.UpdateScenario with no before-save
 * handlers. A true result means something changed and is traced as a summary line saying links
 * were updated. A false result only logs a verbose up-to-date note. A BelroDorException is traced,
 * registered as a local test case failure and turned into FailedAndContinue, so the task queue
 * goes on.
 */
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;

namespace BelroDor.Tasks.LocalTestCaseProcessing;

// this finalizes the sync. process of a requirement after remote requirement values are updated
// this is necessary, because the old value extracted from the local body needs to be kept until the remote requirement has been updated
[BelroDorTask(4)]
public class PostUpdateLocalRequirementTask : BelroDorTaskBase
{
    private TestCaseSyncContext _testCaseSyncContext;
    private TestCaseIdentifier _testCaseId;
    private readonly string _tagPrefix;
    private readonly PushSynchronizer _synchronizer;

    public PostUpdateLocalRequirementTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix, PushSynchronizer synchronizer)
    {
        _testCaseSyncContext = testCaseSyncContext;
        _testCaseId = testCaseId;
        _tagPrefix = tagPrefix;
        _synchronizer = synchronizer;
    }

    protected ILocalTestCase LocalTestCase => _testCaseSyncContext.LocalTestCase;

    public override TaskResult Perform(SynchronizationContext context)
    {
        try
        {
            // Null is passed for the handler list, so no branch-tag check runs before saving here,
            // unlike UpdateLocalTestCaseTask.
            if (_synchronizer.UpdateScenario(_testCaseSyncContext, _testCaseId, null))
            {
                context.Tracer.TraceTaskDoneMessage(this, $"{_testCaseSyncContext.TargetTerm.Capital} finalized: {LocalTestCase.Name} (#{_testCaseId}). Links updated.",
                    TraceHighlight.SummaryLine);
            }
            else
            {
                context.Tracer.LogVerbose($"{_testCaseSyncContext.TargetTerm.Capital} #{_testCaseId} up-to-date.");
            }

            return TaskResult.Completed;
        }
        catch (BelroDorException ex)
        {
            // Only the failure item is registered on this path; unlike ScenarioTaskBase, the
            // failed counter of the summary aggregator is not incremented.
            context.Tracer.TraceTaskDoneWithError(this, $"Finalizing {_testCaseSyncContext.TargetTerm} {LocalTestCase.Name} (#{_testCaseId}) failed.", ex);
            context.SummaryAggregator.RegisterLocalTestCaseProcessingFailure(new TraceErrorItem(ex.Message, ex, ex.GetErrorId()));
            return TaskResult.FailedAndContinue;
        }
    }

    /// <summary>
    /// The tag prefix is kept only for this trace text; Perform does not use it.
    /// </summary>
    public override string ToString() => $"{GetType().Name}('{LocalTestCase.Name}', {_testCaseSyncContext.TargetTerm}, {_testCaseId}, '{_tagPrefix}')";
}

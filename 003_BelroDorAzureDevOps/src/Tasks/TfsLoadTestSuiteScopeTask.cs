/*
 * Loads the configured static test suite and stores its synchronizer on the context, where change
 * tasks and the update task use it. Without a configured suite the task returns Skipped and sets
 * nothing. A BelroDorException while loading ends the run with FailedAndQuit.
 */
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks;

[BelroDorTask(2, OnDemandResolved = true)]
public class TfsLoadTestSuiteScopeTask : BelroDorTaskBase
{
    private readonly SyncSettings _settings;
    private readonly TestCaseManager _testCaseManager;

    public TfsLoadTestSuiteScopeTask(SyncSettings settings, TestCaseManager testCaseManager)
    {
        _settings = settings;
        _testCaseManager = testCaseManager;
    }

    public override TaskResult Perform(SynchronizationContext context)
    {
        if (!ShouldSynchronizeTestSuites(context))
        {
            return TaskResult.Skipped;
        }

        context.Tracer.TraceTaskStartMessage(this, "Loading Azure DevOps test suite scope...");

        try
        {
            // A suite that does not exist yet comes back with IsNew set. The update task then
            // reports it as created when it saves.
            var synchronizer = _testCaseManager.GetStaticTestSuite(_settings.Configuration.Remote.TestSuite, true);
            if (synchronizer.IsNew)
            {
                context.Tracer.TraceTaskDoneMessage(this, $"Test suite '{synchronizer.Title}' is going to be created.");
            }
            else
            {
                context.Tracer.TraceTaskDoneMessage(this, $"Test suite #{synchronizer.Id} '{synchronizer.Title}' loaded with {synchronizer.TestCaseCount} test cases.");
            }

            context.StaticTestSuiteSynchronizer = synchronizer;
            return TaskResult.Completed;
        }
        catch (BelroDorException ex)
        {
            context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Failed, ex);
            return TaskResult.FailedAndQuit;
        }
    }

    /// <summary>
    /// Shared with the update task, so loading and saving are skipped under the same condition.
    /// </summary>
    public static bool ShouldSynchronizeTestSuites(SynchronizationContext context)
    {
        return context.Settings.Configuration.Remote.TestSuite != null;
    }
}

/*
 * Stands in for a scenario outside the configured tag or source file scope. Initialize only traces
 * the reason and always returns false. Synchronize throws, so it must never be reached for this
 * task.
 */
using System;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing;

public class OutOfScopeLocalTestCaseTask : ScenarioTaskBase
{
    private readonly string _reason;

    public OutOfScopeLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, string reason, ILocalTestCaseTaskFactory localTestCaseTaskFactory) 
        : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Skipped)
    {
        _reason = reason;
    }

    protected override bool Initialize(SynchronizationContext context)
    {
        context.Tracer.TraceTaskStartMessage(this, $"{LocalTestCase.Name} => out of scope, skipped ({_reason})");
        return false;
    }

    protected override void Synchronize(SynchronizationContext context)
    {
        throw new NotSupportedException("Skipped task cannot be synchronized");
    }

    /// <summary>
    /// Counts the scenario under out of scope in the summary rather than under skipped.
    /// </summary>
    protected override void IncrementSkippedScenarios(SynchronizationContext context)
    {
        context.SummaryAggregator.IncrementOutOfScope();
    }
}

/*
 * At finalization, even after FailedAndQuit, writes an Azure Pipelines logging command to standard
 * output that marks the pipeline task Failed or Succeeded from the run's overall result. A static
 * predicate limits this to Azure DevOps build servers where no exit code is forced.
 */
using System;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;

namespace BelroDor.Tasks
{
    [BelroDorTask(TaskExecutionOrder.Finalization, OnDemandResolved = true, RunForFailedAndQuit = true)]
    public class SetAzureDevOpsPipelineTaskResult : BelroDorTaskBase
    {
        public override TaskResult Perform(CommandContext context)
        {
            // Relies on the TaskResult ordering: Failed and every value above it count as failure.
            bool failed = context.ExecuteResult >= TaskResult.Failed;
            Console.WriteLine($"##vso[task.complete result={(failed ? "Failed" : "Succeeded")}] Result: {SynchronizationEngine.GetCommandResult(context.ExecuteResult)}");
            return TaskResult.Completed;
        }

        public static bool ShouldSetAzureDevOpsPipelineTaskResult(CommandContext context)
        {
            return AppEnvironment.IsAzureDevOpsBuildServer && !context.Settings.Configuration.ToolSettings.ForceExitCode;
        }
    }
}

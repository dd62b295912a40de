/*
 * Reports where the log file was written, when one is configured; the attribute lets it run even
 * after a FailedAndQuit result. On an Azure DevOps build server it also prints the logging command
 * that attaches the file to the pipeline.
 */
using System;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;

namespace BelroDor.Tasks
{
    [BelroDorTask(Stage.Initialize, OnDemandResolved = true, RunForFailedAndQuit = true)]
    public class LogSummaryTask : BelroDorTaskBase
    {
        public override TaskResult Perform(CommandContext context)
        {
            if (ShouldHaveLogSummary(context))
            {
                var azureDevOpsArtifactUploadNotice = "";
                if (AppEnvironment.IsAzureDevOpsBuildServer)
                {
                    // The ##vso[task.uploadfile] logging command has to go to standard output for
                    // the build agent to pick it up.
                    Console.WriteLine("##vso[task.uploadfile]" + context.Settings.Configuration.ToolSettings.LogFile);
                    azureDevOpsArtifactUploadNotice = " The log file is also included to the pipeline build logs.";
                }

                context.Tracer.TraceTaskMessage(this, $"Log file saved to '{context.Settings.Configuration.ToolSettings.LogFile}'." + azureDevOpsArtifactUploadNotice, highlight: TraceHighlight.Info);
            }

            return TaskResult.Completed;
        }

        /// <summary>
        /// Public, so other code can ask the same question; true whenever a log file path is set.
        /// </summary>
        public static bool ShouldHaveLogSummary(CommandContext context)
        {
            return context.Settings.Configuration.ToolSettings.LogFile != null;
        }
    }
}

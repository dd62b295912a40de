/*
 * Traces, in the Initialize block, the list of files the configuration was loaded from. It prints
 * nothing when that list is empty and always returns Completed.
 */
using System.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(TaskBlock.Initialize)]
    public class ReportConfigurationTask : BelroDorTaskBase
    {
        readonly BelroDorConfiguration _configuration;

        public ReportConfigurationTask(BelroDorConfiguration configuration)
        {
            _configuration = configuration;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            if (_configuration.SourceFiles.Any())
            {
                context.Tracer.TraceTaskStartMessage(this, "Configuration loaded from:");
                // AsEnumerable makes this LINQ's copying Reverse, so SourceFiles itself is never
                // reordered. For example, files [a, b, c] are printed as c, b, a.
                foreach (var sourceFile in _configuration.SourceFiles.AsEnumerable().Reverse())
                {
                    context.Tracer.TraceTaskMessage(this, sourceFile);
                }
                // An empty done message closes the block opened by the start message.
                context.Tracer.TraceTaskDoneMessage(this, "");
            }
            return TaskResult.Completed;
        }
    }
}

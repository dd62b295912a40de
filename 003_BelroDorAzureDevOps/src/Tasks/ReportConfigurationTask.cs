/*
 * Traces the configuration files that were loaded and any enabled customizations. It prints
 * nothing at all when no configuration source files are recorded. It always returns Completed.
 */
using System.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(0)]
    public class ReportConfigurationTask : BelroDorTaskBase
    {
        private readonly BelroDorConfiguration _configuration;

        public ReportConfigurationTask(BelroDorConfiguration configuration)
        {
            _configuration = configuration;
        }
        
        public override TaskResult Perform(SynchronizationContext context)
        {
            if (_configuration.SourceFiles.Any())
            {
                context.Tracer.TraceTaskStartMessage(this, "Configuration loaded from:");
                // The files are printed in the reverse of their stored order.
                foreach (var sourceFile in _configuration.SourceFiles.AsEnumerable().Reverse())
                {
                    context.Tracer.TraceTaskMessage(this, sourceFile);
                }

                // The customizations are materialized once, so the Any() check and the name join
                // enumerate the same array.
                var enabledCustomizations = _configuration.Customizations.AllEnabledCustomizations.ToArray();
                if (enabledCustomizations.Any())
                {
                    context.Tracer.TraceTaskStartMessage(this,
                        "Customizations enabled: " + string.Join(", ", enabledCustomizations.Select(customization => customization.GetCustomizationName())));
                }

                // An empty done message closes the block opened by the start message above.
                context.Tracer.TraceTaskDoneMessage(this, "", TraceHighlight.Normal);
            }

            return TaskResult.Completed;
        }
    }
}

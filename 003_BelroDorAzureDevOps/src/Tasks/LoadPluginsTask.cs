/*
 * Loads the plugins listed in the tool settings, or skips the whole step when that list is empty.
 * A BelroDorException from the loader is traced as a failure and returns FailedAndQuit, which ends
 * the run.
 */
using System.Linq;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(0)]
    public class LoadPluginsTask : BelroDorTaskBase
    {
        private readonly PluginLoader _pluginLoader;

        public LoadPluginsTask(PluginLoader pluginLoader)
        {
            _pluginLoader = pluginLoader;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            // The same empty-list check is public and static, so code outside this task can ask
            // whether plugin loading will happen.
            if (!ShouldLoadPlugins(context))
            {
                return TaskResult.Skipped;
            }
            try
            {
                var tracer = context.Tracer;
                tracer.TraceTaskStartMessage(this, "Loading plugins...");
                // Only BelroDorException is caught here, so any other exception from the loader
                // propagates out of the task.
                var loadedPlugins = _pluginLoader.LoadPlugins(context.Settings.Configuration.ToolSettings.Plugins);
                // The message lists the count and the plugin names, for example "Loaded 2
                // plugin(s) (A, B)."; with no plugins loaded the parentheses are empty.
                tracer.TraceTaskDoneMessage(this, $"Loaded {loadedPlugins.Length} plugin(s) ({string.Join(", ", loadedPlugins.Select(p => p.Name))}).", TraceHighlight.Success);
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Failure, ex);
                // A plugin load error is treated as fatal rather than skippable.
                return TaskResult.FailedAndQuit;
            }
            return TaskResult.Completed;
        }
        
        public static bool ShouldLoadPlugins(SynchronizationContext context)
        {
            // Any() only checks for at least one entry, so a list holding only blank entries still
            // counts as "has plugins".
            return context.Settings.Configuration.ToolSettings.Plugins.Any();
        }
    }
}

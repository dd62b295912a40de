/*
 * Loads the plugins listed in the tool settings and reports their names and versions, or skips
 * when none are listed. A preview release refuses plugin loading unless it is explicitly enabled,
 * returning FailedAndQuit; a BelroDorException from the loader also returns FailedAndQuit.
 */
using BelroDor.Configuration;
using BelroDor.Plugins;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using System.Linq;

namespace BelroDor.Tasks
{
    [BelroDorTask(0)]
    public class LoadPluginsTask : BelroDorTaskBase
    {
        private readonly PluginLoader _pluginLoader;

        public LoadPluginsTask(PluginLoader pluginLoader)
        {
            _pluginLoader = pluginLoader;
        }

        public override TaskResult Perform(CommandContext context)
        {
            if (!ShouldLoadPlugins(context))
                return TaskResult.Skipped;

            try
            {
                context.Tracer.TraceTaskStartMessage(this, "Loading plugins...");

                // Both conditions must hold to block; a production release, or a preview with
                // plugin loading enabled, proceeds to the loader.
                if (!AppEnvironment.EnablePluginLoadInPreview && AppEnvironment.IsPreviewRelease)
                {
                    context.Tracer.TraceTaskDoneWithError(this, ErrorCode.PluginNotSupportedInPreview, $"Cannot load plugin(s): " + string.Join(", ", context.Settings.Configuration.ToolSettings.Plugins.Select(p => p.PackageId)) + ". In this preview release the plugin loading is disabled. Please use the latest production release or wait for an upcoming preview.");
                    return TaskResult.FailedAndQuit;
                }

                // Only BelroDorException is caught; other load errors propagate out of the task.
                var plugins = _pluginLoader.LoadPlugins(context.Settings.Configuration.ToolSettings.Plugins, context);
                // Each plugin is listed as its name, then ' v' and its version; two plugins give
                // 'Loaded 2 plugin(s) (A v1, B v2).'
                context.Tracer.TraceTaskDoneMessage(this, $"Loaded {plugins.Length} plugin(s) ({string.Join(", ", plugins.Select(p => p.Name + " v" + p.GetVersion()))}).", TraceHighlight.Positive);
                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// Public and static, so it can be called without an instance; returns true when at least
        /// one plugin entry is configured.
        /// </summary>
        public static bool ShouldLoadPlugins(CommandContext context)
        {
            return context.Settings.Configuration.ToolSettings.Plugins.Any();
        }
    }
}

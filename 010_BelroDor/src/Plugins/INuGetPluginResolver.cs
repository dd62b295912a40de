/*
 * Resolves a configured plugin by fetching it from NuGet.
 */
using Microsoft.Extensions.DependencyInjection;
using BelroDor.Configuration;

namespace BelroDor.Plugins
{
    public interface INuGetPluginResolver
    {
        void ResolvePluginFromNuGet(PluginConfiguration pluginConfiguration);
    }
}

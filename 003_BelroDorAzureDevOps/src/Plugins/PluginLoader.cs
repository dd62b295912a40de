/*
 * Turns plugin configuration entries into initialized plugin instances. For each entry, in list
 * order, the configuration is checked and the assembly at its path is loaded. The assembly-level
 * BelroDorPlugin attribute then names the plugin type, and an instance is created through its
 * parameterless constructor. Initialize then receives the shared service registry, the entry's
 * parameters and the tracer. Any failure along that chain is wrapped in a BelroDorException naming
 * the assembly path, and it stops loading of the remaining entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Plugins
{
    public class PluginLoader
    {
        private readonly IBelroDorTracer _tracer;
        private readonly PluginServiceRegistry _pluginServiceRegistry;

        public PluginLoader(IBelroDorTracer tracer, PluginServiceRegistry pluginServiceRegistry)
        {
            _tracer = tracer;
            _pluginServiceRegistry = pluginServiceRegistry;
        }

        /// <summary>
        /// Returns the plugins in the same order as the configuration list, and an empty list gives
        /// an empty array. There is no partial result: when one entry fails, the exception from
        /// LoadPlugin leaves this loop.
        /// </summary>
        public IBelroDorPlugin[] LoadPlugins(List<PluginConfiguration> pluginsConfig)
        {
            var plugins = new List<IBelroDorPlugin>();
            foreach (var pluginConfig in pluginsConfig)
            {
                var plugin = LoadPlugin(pluginConfig);
                plugins.Add(plugin);
            }

            return plugins.ToArray();
        }

        private IBelroDorPlugin LoadPlugin(PluginConfiguration pluginConfiguration)
        {
            try
            {
                return LoadPluginInternal(pluginConfiguration);
            }
            catch (Exception ex)
            {
                throw new BelroDorException(
                    $"Unable to load plugin from '{pluginConfiguration.AssemblyPath}'. ", ex);
            }
        }

        private IBelroDorPlugin LoadPluginInternal(PluginConfiguration pluginConfiguration)
        {
            _tracer.LogVerbose($"Loading plugin from '{pluginConfiguration.AssemblyPath}'...");
            // The entry is checked before its assembly is loaded or any instance is created.
            pluginConfiguration.CheckConfiguration();

            var plugin = CreatePlugin(pluginConfiguration);

            var initializeArgs = new PluginInitializeArgs(_pluginServiceRegistry, pluginConfiguration.Parameters,
                _tracer);
            // Initialize is called on every created plugin before it is returned, including
            // plugins supplied by an overriding CreatePlugin.
            plugin.Initialize(initializeArgs);

            return plugin;
        }

        /// <summary>
        /// Virtual, so a subclass can supply plugin instances without loading an assembly from
        /// disk; the base version chains assembly loading, type lookup and instantiation.
        /// </summary>
        protected virtual IBelroDorPlugin CreatePlugin(PluginConfiguration pluginConfiguration)
        {
            var pluginAssembly = LoadPluginAssembly(pluginConfiguration);
            _tracer.LogVerbose($"Loaded assembly: {pluginAssembly}");

            var pluginType = FindPluginType(pluginAssembly, pluginConfiguration);

            return CreatePluginInstance(pluginType);
        }

        private Type FindPluginType(Assembly pluginAssembly, PluginConfiguration pluginConfiguration)
        {
            var pluginAttribute = (BelroDorPluginAttribute)Attribute.GetCustomAttribute(pluginAssembly,
                typeof(BelroDorPluginAttribute));
            if (pluginAttribute == null)
                throw new BelroDorException("Unable to find [assembly:BelroDorPlugin] attribute in plugin.");

            var exportedTypeAttribute = pluginAttribute.PluginType;
            // The attribute may name any type, so the type is checked for IBelroDorPlugin here,
            // before the cast in CreatePluginInstance.
            if (!typeof(IBelroDorPlugin).IsAssignableFrom(exportedTypeAttribute))
                throw new BelroDorException(
                    $"Plugin type '{exportedTypeAttribute}' must implement IBelroDorPlugin interface.");

            return exportedTypeAttribute;
        }

        private Assembly LoadPluginAssembly(PluginConfiguration pluginConfiguration)
        {
            try
            {
                // Path.GetFullPath resolves a relative AssemblyPath against the process's current
                // directory.
                return PluginAssemblyResolver.Load(Path.GetFullPath(pluginConfiguration.AssemblyPath));
            }
            catch (Exception ex)
            {
                throw new BelroDorException("Unable to load plugin assembly", ex);
            }
        }

        private IBelroDorPlugin CreatePluginInstance(Type pluginType)
        {
            try
            {
                return (IBelroDorPlugin)Activator.CreateInstance(pluginType);
            }
            catch (Exception ex)
            {
                throw new BelroDorException(
                    "Unable to create plugin instance. Plugins must have a default constructor.", ex);
            }
        }
    }
}

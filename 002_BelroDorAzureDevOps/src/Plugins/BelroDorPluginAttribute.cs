/*
 * Assembly-level marker naming the plugin type to load from that assembly. It may appear once per
 * assembly and rejects a null type.
 */
using System;

namespace BelroDor.AzureDevOps.Plugins
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class BelroDorPluginAttribute : Attribute
    {
        public Type PluginType { get; }

        public BelroDorPluginAttribute(Type pluginType)
        {
            PluginType = pluginType ?? throw new ArgumentNullException(nameof(pluginType));
        }
    }
}

/*
 * Assembly-level attribute, allowed once per assembly, that names a plugin type; a null type
 * throws ArgumentNullException.
 */
using System;

namespace BelroDor.Plugins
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

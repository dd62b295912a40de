/*
 * Bundles what a plugin receives at initialization: service registry, raw parameters, tracer,
 * configuration and command. It also converts the parameters into a typed object after resolving
 * placeholders in each value.
 */
using System;
using System.Linq;

namespace BelroDor.Plugins
{
    public class PluginInitializeArgs
    {
        public PluginInitializeArgs(IPluginServiceRegistry serviceRegistry, System.Collections.Generic.Dictionary<string, object> parameters, BelroDor.Tracing.IBelroDorTracer tracer, BelroDor.Configuration.BelroDorConfiguration configuration, string command)
        {
            Tracer = tracer;
            Configuration = configuration;
            ServiceRegistry = serviceRegistry;
            Parameters = parameters;
            Command = command;
        }

        public Tracing.IBelroDorTracer Tracer { get; }

        public Configuration.BelroDorConfiguration Configuration { get; }

        public IPluginServiceRegistry ServiceRegistry { get; }

        public System.Collections.Generic.Dictionary<string, object> Parameters { get; }

        public string Command { get; }

        public TParameters GetParametersAs<TParameters>(System.Collections.Generic.Dictionary<string, object>? defaults = null) 
        {
            // Defaults are copied first, each value resolved, into a dictionary whose keys match
            // ignoring case. A supplied parameter therefore overrides a default whose key differs
            // only in case.
            var dictionary = (defaults == null
                ? new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.CurrentCultureIgnoreCase)
                : defaults.ToDictionary(e => e.Key, e => ResolvePlaceholders(e.Value), System.StringComparer.CurrentCultureIgnoreCase));
            foreach (var parameter in Parameters)
            {
                // Supplied parameters win. Defaults {"Timeout": 5} with parameters {"timeout": 10}
                // give a single entry whose value is 10.
                dictionary[parameter.Key] = ResolvePlaceholders(parameter.Value);
            }

            // Newtonsoft.Json maps the merged dictionary onto TParameters through a JObject.
            return Newtonsoft.Json.Linq.JObject.FromObject(dictionary).ToObject<TParameters>();
        }

        public object? ResolvePlaceholders(object value)
        {
            // Both services are looked up from the registry on every call.
            var valuePlaceholderResolver = ServiceRegistry.GetBuiltInService<BelroDor.Integration.FieldUpdaters.IValuePlaceholderResolver>();
            var belroDorSettings = ServiceRegistry.GetBuiltInService<IBelroDorSettings>();
            return valuePlaceholderResolver.ResolveGenericPlaceholders(belroDorSettings, value);
        }
    }
}

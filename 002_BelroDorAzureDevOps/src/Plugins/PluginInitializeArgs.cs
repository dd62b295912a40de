/*
 * Bundle handed to a plugin when it initializes: the service registry it registers into, named
 * parameters and a tracer, all stored as given without null checks.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Plugins
{
    public class PluginInitializeArgs
    {
        public IBelroDorTracer Tracer { get; }
        public PluginServiceRegistry ServiceRegistry { get; }
        public Dictionary<string, object> Parameters { get; }

        public PluginInitializeArgs(PluginServiceRegistry serviceRegistry, Dictionary<string, object> parameters, IBelroDorTracer tracer)
        {
            ServiceRegistry = serviceRegistry;
            Parameters = parameters;
            Tracer = tracer;
        }
    }
}

/*
 * Hooks the plug-in into SpecFlow's generator, reads its parameters, and registers one of the two
 * wrapper decorators in the generator's container when CustomizeDependencies fires. Parameters
 * come directly from SpecFlow or, when that string is empty, from the plug-in's entry in
 * specflow.json once RegisterDependencies fires. They are parsed as semicolon-separated key=value
 * pairs. "merged-examples" selects the sequence decorator, otherwise the data-driven one is used,
 * and "debug" launches a debugger. The unit test provider decides the registration name, and the
 * base decorator checks its registeredName for "SpecRun".
 */
using System;
using System.Linq;
using System.Text.Json;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Generator.Plugins;
using System.Collections.Specialized;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Infrastructure;
using TechTalk.SpecFlow.UnitTestProvider;

// SpecFlow's generator loads the assembly given in the SpecFlowGeneratorPlugins item and creates this type.
[assembly: GeneratorPlugin(typeof(BelroDor.MTM.SpecFlowPlugin.Generator.SpecFlowGeneratorPlugin))]

namespace BelroDor.MTM.SpecFlowPlugin.Generator
{
    public class SpecFlowGeneratorPlugin : IGeneratorPlugin
    {
        private NameValueCollection ParseParameters(string parameters)
        {
            // Keys are case-insensitive. For example, " Debug; merged-examples=true" gives
            // debug="true" and merged-examples="true".
            var result = new NameValueCollection(StringComparer.InvariantCultureIgnoreCase);
            if (!string.IsNullOrWhiteSpace(parameters))
            {
                // Empty entries are dropped. An entry without '=' becomes a flag with the value
                // "true". Keys are trimmed, values are not, so "merged-examples= true" keeps its
                // leading space and does not match "true".
                foreach (var parameter in parameters.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int equalityIndex = parameter.IndexOf('=');
                    if (equalityIndex < 0)
                    {
                        result.Add(parameter.Trim(), "true");
                    }
                    else
                    {
                        result.Add(
                            parameter.Substring(0, equalityIndex).Trim(),
                            parameter.Substring(equalityIndex + 1)
                        );
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Matched case-insensitively against the "name" of each plugins entry in specflow.json.
        /// </summary>
        private const string PluginName = "BelroDor.MTM";

        /// <summary>
        /// SpecFlow 3 hands a loaded plug-in empty parameters, so they are then read from the plug-in's
        /// entry in the project's configuration once the generator registers its dependencies.
        /// </summary>
        public void Initialize(GeneratorPluginEvents generatorPluginEvents, GeneratorPluginParameters generatorPluginParameters, UnitTestProviderConfiguration unitTestProviderConfiguration)
        {
            // If no entry is found later, null is parsed into an empty collection, which selects
            // the data-driven decorator with no debugger.
            if (!string.IsNullOrEmpty(generatorPluginParameters.Parameters))
                Initialize(generatorPluginEvents, generatorPluginParameters.Parameters, unitTestProviderConfiguration);
            else
                generatorPluginEvents.RegisterDependencies += (sender, args) => Initialize(generatorPluginEvents,
                    ReadConfiguredParameters(args.ObjectContainer.Resolve<ProjectSettings>().ConfigurationHolder), unitTestProviderConfiguration);
        }

        /// <summary>
        /// The "parameters" of the plug-in's entry in specflow.json, in SpecFlow's shape of plug-in entries:
        /// "plugins": [{ "name": "BelroDor.MTM", "parameters": "merged-examples" }]. (SpecFlow 3 rejects a
        /// plugins element in app.config.)
        /// </summary>
        private static string ReadConfiguredParameters(SpecFlowConfigurationHolder configurationHolder)
        {
            // Only JSON configuration with content is read. App.config or missing content yields
            // null, which leads to the defaults.
            if (configurationHolder == null || configurationHolder.ConfigSource != ConfigSource.Json || !configurationHolder.HasConfiguration)
                return null;
            // Comments and trailing commas are tolerated so that a hand-edited specflow.json still
            // parses.
            using (var json = JsonDocument.Parse(configurationHolder.Content, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
            {
                if (!json.RootElement.TryGetProperty("plugins", out var plugins))
                    return null;
                // The first matching entry wins, and an entry without "parameters" yields null. A
                // plugins value that is not an array, or a name that is not a string, makes the
                // JSON API throw.
                return plugins.EnumerateArray()
                    .Where(p => p.TryGetProperty("name", out var name) && string.Equals(name.GetString(), PluginName, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.TryGetProperty("parameters", out var parameters) ? parameters.GetString() : null).FirstOrDefault();
            }
        }

        private void Initialize(GeneratorPluginEvents generatorPluginEvents, string parameters, UnitTestProviderConfiguration unitTestProviderConfiguration)
        {
            var pluginParameters = ParseParameters(parameters);

            // A missing key returns null from the collection, which never equals "true".
            if (string.Equals(pluginParameters["debug"], "true", StringComparison.InvariantCultureIgnoreCase))
            {
                System.Diagnostics.Debugger.Launch();
            }

            if (string.Equals(pluginParameters["merged-examples"], "true", StringComparison.InvariantCultureIgnoreCase))
            {
                InitializeDecorator<ScenarioOultineSequenceMsTestWrapperTestClassDecorator>(generatorPluginEvents, unitTestProviderConfiguration);
            }
            else
            {
                InitializeDecorator<DataDrivenMsTestWrapperTestClassDecorator>(generatorPluginEvents, unitTestProviderConfiguration);
            }
            
        }

        /// <summary>
        /// Registered on the first handling so that later raisings of the event on the same
        /// container add nothing more.
        /// </summary>
        private class ConfigMarker { }
        private void InitializeDecorator<TDecorator>(GeneratorPluginEvents generatorPluginEvents, UnitTestProviderConfiguration unitTestProviderConfiguration)
            where TDecorator : class, ITestClassDecorator, ITestMethodDecorator
        {
            generatorPluginEvents.CustomizeDependencies += (sender, args) =>
            {
                if (args.ObjectContainer.IsRegistered<ConfigMarker>())
                    return;
                
                args.ObjectContainer.RegisterTypeAs<ConfigMarker, ConfigMarker>();

                // SpecRun registers the decorator as both class and method decorator under a name
                // containing "SpecRun", which turns on the base class's SpecRun mode.
                if ((unitTestProviderConfiguration.UnitTestProvider ?? "").Equals("SpecRun", StringComparison.InvariantCultureIgnoreCase))
                {
                    args.ObjectContainer.RegisterTypeAs<TDecorator, ITestClassDecorator>("BelroDor.MTM.SpecRun");
                    args.ObjectContainer.RegisterTypeAs<TDecorator, ITestMethodDecorator>("BelroDor.MTM.SpecRun");

                }
                else if((unitTestProviderConfiguration.UnitTestProvider ?? "").Equals("MsTest", StringComparison.InvariantCultureIgnoreCase))
                {
                    // MsTest registers only the class decorator, so the method-decorator part is
                    // never requested.
                    args.ObjectContainer.RegisterTypeAs<TDecorator, ITestClassDecorator>("BelroDor.MTM");
                }
                else
                {
                    // Any other provider, including none, gets a warning and is then registered
                    // the same way as MsTest.
                    Console.WriteLine("Warning: BelroDor.MTM - Potentially incompatible unit test provider detected");
                    args.ObjectContainer.RegisterTypeAs<TDecorator, ITestClassDecorator>("BelroDor.MTM");
                }
            };
        }
    }
}

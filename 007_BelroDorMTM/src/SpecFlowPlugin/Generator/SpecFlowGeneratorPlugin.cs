using System;
using TechTalk.SpecFlow.Generator.Plugins;
using System.Collections.Specialized;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.UnitTestProvider;

namespace BelroDor.MTM.SpecFlowPlugin.Generator
{
    public class SpecFlowGeneratorPlugin : IGeneratorPlugin
    {
        private NameValueCollection ParseParameters(string parameters)
        {
            // Keys are case-insensitive. The input format is "key=value;flag", where a bare flag
            // means "true" and values keep their whitespace.
            var result = new NameValueCollection(StringComparer.InvariantCultureIgnoreCase);
            if (!string.IsNullOrWhiteSpace(parameters))
            {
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

        public void Initialize(GeneratorPluginEvents generatorPluginEvents, GeneratorPluginParameters generatorPluginParameters, UnitTestProviderConfiguration unitTestProviderConfiguration)
        {
            var pluginParameters = ParseParameters(generatorPluginParameters.Parameters);

            // "debug=true" attaches a debugger when the generator runs.
            if (string.Equals(pluginParameters["debug"], "true", StringComparison.InvariantCultureIgnoreCase))
            {
                System.Diagnostics.Debugger.Launch();
            }

            // "merged-examples=true" selects the sequence wrapper. Otherwise the test-case
            // data-driven wrapper is used.
            if (string.Equals(pluginParameters["merged-examples"], "true", StringComparison.InvariantCultureIgnoreCase))
            {
                InitializeDecorator<ScenarioOultineSequenceMsTestWrapperTestClassDecorator>(generatorPluginEvents, unitTestProviderConfiguration);
            }
            else
            {
                InitializeDecorator<DataDrivenMsTestWrapperTestClassDecorator>(generatorPluginEvents, unitTestProviderConfiguration);
            }
            
        }

        private class ConfigMarker { }
        private void InitializeDecorator<TDecorator>(GeneratorPluginEvents generatorPluginEvents, UnitTestProviderConfiguration unitTestProviderConfiguration)
            where TDecorator : class, ITestClassDecorator, ITestMethodDecorator
        {
            generatorPluginEvents.CustomizeDependencies += (sender, args) =>
            {
                // CustomizeDependencies can fire more than once per container, and the marker
                // keeps the registration from happening twice.
                if (args.ObjectContainer.IsRegistered<ConfigMarker>())
                    return;
                
                args.ObjectContainer.RegisterTypeAs<ConfigMarker, ConfigMarker>();

                if ((unitTestProviderConfiguration.UnitTestProvider ?? "").Equals("SpecRun", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Changes so that multiple SpecFlow generator plugins can be combined.
                    unitTestProviderConfiguration.UseUnitTestProvider("SpecRun+MsTest");
                    // The "SpecRun" in this name switches on SpecRun mode in the decorator base.
                    args.ObjectContainer.RegisterTypeAs<TDecorator, ITestClassDecorator>("BelroDor.MTM.SpecRun");
                    args.ObjectContainer.RegisterTypeAs<TDecorator, ITestMethodDecorator>("BelroDor.MTM.SpecRun");

                }
                else if((unitTestProviderConfiguration.UnitTestProvider ?? "").Equals("MsTest", StringComparison.InvariantCultureIgnoreCase))
                {
                    args.ObjectContainer.RegisterTypeAs<TDecorator, ITestClassDecorator>("BelroDor.MTM");
                }
                else
                {
                    Console.WriteLine("Warning: BelroDor.MTM - Potentially incompatible unit test provider detected");
                    args.ObjectContainer.RegisterTypeAs<TDecorator, ITestClassDecorator>("BelroDor.MTM");
                }
            };
        }
    }
}

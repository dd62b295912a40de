/*
 * Builds SpecFlow test generators in this process from one lazily created TestGeneratorFactory,
 * always with the MsTest unit test provider registered. Setup records the generator folder and
 * drops the factory when that folder changes, and EnsureInitialized recreates it on the next use.
 * CreateGenerator adds the BelroDor.MTM.dll plug-in from the folder when that file exists. Cleanup
 * and Dispose only clear the factory reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoDi;
using TechTalk.SpecFlow.Generator;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.UnitTestProvider;

namespace BelroDor.MTM.Synchronizer.Generator
{
    /// <summary>
    /// On .NET there are no application domains: the served SpecFlow generator runs in this
    /// process. It writes MsTest code, with the BelroDor.MTM generator plug-in when the generator
    /// folder holds it.
    /// </summary>
    public class RemoteAppDomainTestGeneratorFactory : IRemoteAppDomainTestGeneratorFactory
    {
        private TestGeneratorFactory testGeneratorFactory;
        private string generatorFolder;

        public bool IsRunning => testGeneratorFactory != null;

        public void Setup(string newGeneratorFolder)
        {
            // A different folder discards the factory so that later calls start fresh; calling
            // Setup again with the same folder keeps it.
            if (newGeneratorFolder != generatorFolder)
                Cleanup();
            generatorFolder = newGeneratorFolder;
        }

        public void EnsureInitialized()
        {
            if (testGeneratorFactory == null)
                testGeneratorFactory = new TestGeneratorFactory();
        }

        public Version GetGeneratorVersion()
        {
            EnsureInitialized();
            return testGeneratorFactory.GetGeneratorVersion();
        }

        public ITestGenerator CreateGenerator(ProjectSettings projectSettings, IEnumerable<GeneratorPluginInfo> generatorPlugins)
        {
            EnsureInitialized();
            var unitTestProvider = new UnitTestProviderConfiguration();
            unitTestProvider.UseUnitTestProvider("mstest");
            var host = new ObjectContainer();
            host.RegisterInstanceAs(unitTestProvider);
            var plugin = generatorFolder == null ? null : Path.Combine(generatorFolder, "BelroDor.MTM.dll");
            // With no folder, plugin is null and File.Exists returns false for null, so only the
            // given plug-ins are used.
            var plugins = File.Exists(plugin) ? generatorPlugins.Append(new GeneratorPluginInfo(plugin)) : generatorPlugins;
            var container = new GeneratorContainerBuilder().CreateContainer(projectSettings.ConfigurationHolder, projectSettings, plugins, host);
            return container.Resolve<ITestGenerator>();
        }

        public void Cleanup()
        {
            testGeneratorFactory = null;
        }

        public void Dispose()
        {
            Cleanup();
        }
    }
}

using System;
using System.Collections.Generic;
using TechTalk.SpecFlow.Generator;
using TechTalk.SpecFlow.Generator.Interfaces;

namespace BelroDor.MTM.Synchronizer.Generator
{
    /// <summary>
    /// On .NET there are no application domains: the served SpecFlow generator runs in this
    /// process, and the generator folder is only remembered.
    /// </summary>
    public class RemoteAppDomainTestGeneratorFactory : IRemoteAppDomainTestGeneratorFactory
    {
        private TestGeneratorFactory testGeneratorFactory;
        private string generatorFolder;

        public bool IsRunning => testGeneratorFactory != null;

        public void Setup(string newGeneratorFolder)
        {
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
            return testGeneratorFactory.CreateGenerator(projectSettings, generatorPlugins);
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

/*
 * Generates SpecFlow code-behind for feature files through a generator hosted by a remote app
 * domain factory. The factory and generator are created on the first GenerateFeatureFile call and
 * reused afterwards. Dispose releases both and resets them to null, so a later call would build
 * them again.
 */
using System;
using System.Linq;
using TechTalk.SpecFlow.Generator.Configuration;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Generator.Project;
using BelroDor.MTM.Interfaces;

namespace BelroDor.MTM.Synchronizer.Generator
{
    /// <summary>
    /// Feature file generator that uses IRemoteAppDomainTestGeneratorFactory
    /// </summary>
    public class RemoteFeatureFileGenerator : IFeatureFileGenerator
    {
        private readonly SyncSettings settings;
        private readonly SpecFlowProject specFlowProject;

        public RemoteFeatureFileGenerator(SyncSettings settings, SpecFlowProject specFlowProject)
        {
            this.settings = settings;
            this.specFlowProject = specFlowProject;
        }
        private IRemoteAppDomainTestGeneratorFactory remoteAppDomainTestGeneratorFactory;
        private ITestGenerator generator;

        private readonly GenerationSettings generationSettings = new GenerationSettings
        {
            WriteResultToFile = true
        };

        public void GenerateFeatureFile(FeatureFileInput featureFileInput)
        {
            EnsureInitialized();
            var testGeneratorResult = generator.GenerateTestFile(featureFileInput, generationSettings);
            if (!testGeneratorResult.Success)
            {
                // A failed generation throws with each error message on its own line.
                throw new BelroDorException(string.Join(Environment.NewLine,
                    testGeneratorResult.Errors.Select(e => e.Message)));
            }
        }

        private void EnsureInitialized()
        {
            // The factory gets the generator folder through Setup before EnsureInitialized starts
            // it.
            if (remoteAppDomainTestGeneratorFactory == null)
            {
                remoteAppDomainTestGeneratorFactory = new RemoteAppDomainTestGeneratorFactory();
                remoteAppDomainTestGeneratorFactory.Setup(settings.SpecFlowGeneratorFolder);
                remoteAppDomainTestGeneratorFactory.EnsureInitialized();
            }

            if (generator == null)
            {
                // SpecFlow 3 takes the generator plug-ins from its caller, not from the configuration.
                var plugins = (specFlowProject as MsBuildSpecFlowProject)?.UsesSpecFlowPlusExcel == true
                    ? new[] { new TechTalk.SpecFlow.Generator.GeneratorPluginInfo(ProjectSynchronizer.LoadSpecFlowPlusExcelPlugin().Location) }
                    : Enumerable.Empty<TechTalk.SpecFlow.Generator.GeneratorPluginInfo>();
                // MSBuild-read projects that use SpecFlow+ Excel get that plugin's assembly passed
                // in; every other project gets no plugins.
                generator = remoteAppDomainTestGeneratorFactory.CreateGenerator(specFlowProject.ProjectSettings, plugins);
            }
        }

        public void Dispose()
        {
            // The generator, which the factory created, is released before the factory itself.
            if (generator != null)
            {
                generator.Dispose();
                generator = null;
            }

            if (remoteAppDomainTestGeneratorFactory != null)
            {
                remoteAppDomainTestGeneratorFactory.Dispose();
                remoteAppDomainTestGeneratorFactory = null;
            }
        }
    }
}

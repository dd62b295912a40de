/*
 * Generates test code for feature files through a SpecFlow test generator that runs in a separate
 * app domain. The factory and generator are created lazily on the first GenerateFeatureFile call,
 * using the configured generator folder and the project's settings, and are then reused. A failed
 * generation throws with all error messages joined by newlines. Dispose releases the generator
 * before its factory and clears both fields, so a later call would build them again.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Generator.Project;

namespace BelroDor.AzureDevOps.Synchronizer.SpecFlow.Generator
{
    public class RemoteFeatureFileGenerator : IFeatureFileGenerator, IDisposable
    {
        private readonly SyncSettings settings;
        private readonly SpecFlowProject specFlowProject;
        private IRemoteAppDomainTestGeneratorFactory remoteAppDomainTestGeneratorFactory;
        private ITestGenerator generator;
        /// <summary>
        /// With WriteResultToFile set, the generator writes the output itself, and only the Success
        /// flag and errors of the result are read here.
        /// </summary>
        private readonly GenerationSettings generationSettings = new GenerationSettings()
                                                                 {
                                                                     WriteResultToFile = true
                                                                 };

        public RemoteFeatureFileGenerator(SyncSettings settings, SpecFlowProject specFlowProject)
        {
            this.settings = settings;
            this.specFlowProject = specFlowProject;
        }

        public void GenerateFeatureFile(IFeatureFileInput featureFileInput)
        {
            EnsureInitialized();
            var generationResult = generator.GenerateTestFile(featureFileInput.ToSpecFlowFeatureFileInput(), generationSettings);
            if (!generationResult.Success)
            {
                throw new BelroDorException(string.Join(Environment.NewLine, generationResult.Errors.Select(e => e.Message)));
            }
        }

        private void EnsureInitialized()
        {
            // The order is required: Setup gets the generator folder before EnsureInitialized, and
            // the generator can only be created once the factory is ready.
            if (remoteAppDomainTestGeneratorFactory == null)
            {
                remoteAppDomainTestGeneratorFactory = new RemoteAppDomainTestGeneratorFactory();
                remoteAppDomainTestGeneratorFactory.Setup(settings.SpecFlowGeneratorFolder);
                remoteAppDomainTestGeneratorFactory.EnsureInitialized();
            }
            if (generator == null)
            {
                generator = remoteAppDomainTestGeneratorFactory.CreateGenerator(specFlowProject.ProjectSettings);
            }
        }

        public void Dispose()
        {
            // The generator is disposed before the factory that created it. Nulling the fields
            // makes a repeated Dispose do nothing.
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

/*
 * Generates a feature file's code-behind by running the SpecFlow generator out of process through
 * the Deveroom connector. Before each run it checks that the configured generator folder is set
 * and contains TechTalk.SpecFlow.Generator.dll; if not, it throws a BelroDorException that tells
 * the user which setting to fix. Project folder, code extension and default namespace come from
 * the SpecFlow project. The config file is chosen by probing the project folder. All connector log
 * output is routed to the tracer at debug level through a private adapter. A failed generation
 * result is turned into a BelroDorException carrying the connector's error message.
 */
using System.Diagnostics;
using System.IO;
using Deveroom.VisualStudio;
using Deveroom.VisualStudio.Connectors;
using Deveroom.VisualStudio.Diagonostics;
using Deveroom.VisualStudio.SpecFlowConnector.Models;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.SpecFlow.Generator;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.SpecFlow.Generator
{
    /// <summary>
    /// Generates feature files out-of-process using the Deveroom.SpecFlowConnector NuGet method, which is a small wrapper around the SpecFlow generator tool.
    /// </summary>
    public class DeveroomFeatureFileGenerator : IFeatureFileGenerator
    {
        /// <summary>
        /// Receives debug logging both directly and through the connector logger adapter.
        /// </summary>
        private readonly BelroDorTracer _tracer;
        /// <summary>
        /// Supplies SpecFlowGeneratorFolder, which must point at the SpecFlow package 'tools'
        /// folder.
        /// </summary>
        private readonly SyncSettings _settings;
        /// <summary>
        /// Source of the project folder, code extension and default namespace passed to the
        /// generator.
        /// </summary>
        private readonly SpecFlowBddProject _specFlowBddProject;

        public DeveroomFeatureFileGenerator(BelroDorTracer tracer, SyncSettings settings, SpecFlowBddProject specFlowBddProject)
        {
            _tracer = tracer;
            _settings = settings;
            _specFlowBddProject = specFlowBddProject;
        }

        /// <summary>
        /// Performs validation, connector creation and the generator run synchronously; a new
        /// connector is created on every call.
        /// </summary>
        public void GenerateFeatureFile(IFeatureFileInput featureFileInput)
        {
            _tracer.LogDebug($"Generating feature file '{featureFileInput.ProjectRelativePath}' with tools '{_settings.SpecFlowGeneratorFolder}'");
            // Fails early with a configuration hint instead of letting the connector fail with a
            // less specific error.
            if (string.IsNullOrEmpty(_settings.SpecFlowGeneratorFolder))
                throw new BelroDorException(
                    @"The SpecFlow generator folder was not specified and could not be detected automatically. Please specify the folder using the 'specFlow/specFlowGeneratorFolder' setting in the configuration file. (You should specify the 'tools' folder of the SpecFlow NuGet package you use for this project.)");
            // Checks for the generator assembly so that a wrong folder is reported with its path.
            if (!File.Exists(Path.Combine(_settings.SpecFlowGeneratorFolder, "TechTalk.SpecFlow.Generator.dll")))
                throw new BelroDorException(
                    $@"The SpecFlow generator folder '{_settings.SpecFlowGeneratorFolder}' is not a valid SpecFlow installation ('TechTalk.SpecFlow.Generator.dll' is missing). In the 'specFlow/specFlowGeneratorFolder' setting of your configuration you should specify the 'tools' folder of the SpecFlow NuGet package you use for this project.)");

            var generator = OutProcSpecFlowConnectorFactory.Create(new BelroDorDeveroomLogger(_tracer));
            var projectFolder = _specFlowBddProject.ProjectFolder;
            // May be null when the project has neither supported config file.
            var configFilePath = GetConfigFilePath(projectFolder);
            var generationResult = generator.RunGenerator(featureFileInput.ProjectRelativePath, configFilePath,
                    _specFlowBddProject.CodeExtension, null, projectFolder, _settings.SpecFlowGeneratorFolder, _specFlowBddProject.DefaultNamespace, true);
            if (generationResult.IsFailed)
                throw new BelroDorException(generationResult.ErrorMessage);
        }

        /// <summary>
        /// specflow.json takes precedence over App.config when both exist. The returned value is
        /// the bare file name, relative to the project folder, not a full path.
        /// </summary>
        private string GetConfigFilePath(string projectFolder)
        {
            if (File.Exists(Path.Combine(projectFolder, "specflow.json")))
                return "specflow.json";
            if (File.Exists(Path.Combine(projectFolder, "App.config")))
                return "App.config";
            return null;
        }

        public void Dispose()
        {
            // we have nothing to dispose
        }

        /// <summary>
        /// Adapts the connector's logger interface: Level is Verbose so every message is passed on,
        /// and each one is written with LogDebug whatever its own level.
        /// </summary>
        private class BelroDorDeveroomLogger : IDeveroomLogger
        {
            public TraceLevel Level { get; } = TraceLevel.Verbose;

            private readonly BelroDorTracer _tracer;

            public BelroDorDeveroomLogger(BelroDorTracer tracer)
            {
                _tracer = tracer;
            }

            public void Log(TraceLevel messageLevel, string message)
            {
                _tracer.LogDebug(message);
            }
        }
    }
}

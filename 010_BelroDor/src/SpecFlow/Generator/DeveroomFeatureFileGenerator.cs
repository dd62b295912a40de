/*
 * Generates SpecFlow code-behind for feature files by running the SpecFlow generator out of
 * process through a Deveroom connector. Each GenerateFeatureFile call checks that the configured
 * generator folder holds TechTalk.SpecFlow.Generator.dll, picks the project's config file, runs
 * the generator and counts the success. Connector messages are routed to the tracer at verbose
 * level. When at least one file was generated, Dispose reports that count and the SpecFlow version
 * read from the folder path to telemetry.
 */
using Deveroom.VisualStudio.Connectors;
using Deveroom.VisualStudio.Diagonostics;
using Deveroom.VisualStudio.SpecFlowConnector.Models;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using BelroDor.Projects;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.SpecFlow.Generator
{
    public class DeveroomFeatureFileGenerator : IFeatureFileGenerator
    {
        private readonly BelroDorTracer _tracer;
        private readonly SyncSettings _settings;
        /// <summary>
        /// Counts successful generations across calls; Dispose reads it to decide whether telemetry
        /// is sent.
        /// </summary>
        private int _generatedFiles;
        private readonly DotNetBddProject _specFlowBddProject;

        private class BelroDorDeveroomLogger : IDeveroomLogger
        {
            private readonly BelroDorTracer _tracer;
            public TraceLevel Level { get; } = TraceLevel.Verbose;

            public BelroDorDeveroomLogger(BelroDorTracer tracer)
            {
                _tracer = tracer;
            }

            public void Log(TraceLevel messageLevel, string message)
            {
                // The message level is ignored, so every connector message is traced as verbose.
                _tracer.LogVerbose(message);
            }
        }

        public DeveroomFeatureFileGenerator(BelroDorTracer tracer, SyncSettings settings, DotNetBddProject specFlowBddProject)
        {
            _tracer = tracer;
            _settings = settings;
            _specFlowBddProject = specFlowBddProject;
        }

        public void GenerateFeatureFile(ISourceFile sourceFile)
        {
            _tracer.LogVerbose("Generating feature file '" + sourceFile.ProjectRelativePath + "' with tools '" + _settings.SpecFlowGeneratorFolder + "'");

            // Both folder checks run before any connector is created, so a missing or invalid
            // folder fails early with its own error code.
            if (string.IsNullOrEmpty(_settings.SpecFlowGeneratorFolder))
                throw new BelroDorException(ErrorCode.MissingGeneratorFolder,
                    "The SpecFlow generator folder was not specified and could not be detected automatically. " +
                    "Please specify the folder using the 'specFlow/specFlowGeneratorFolder' setting in the configuration file. " +
                    "(You should specify the 'tools' folder of the SpecFlow NuGet package you use for this project.)");
            if (!File.Exists(Path.Combine(_settings.SpecFlowGeneratorFolder, "TechTalk.SpecFlow.Generator.dll")))
                throw new BelroDorException(ErrorCode.InvalidGeneratorFolder,
                    $"The SpecFlow generator folder '{_settings.SpecFlowGeneratorFolder}' is not a valid SpecFlow installation " +
                    $"('TechTalk.SpecFlow.Generator.dll' is missing). " +
                    $"In the 'specFlow/specFlowGeneratorFolder' setting of your configuration you should specify the 'tools' folder of the SpecFlow NuGet package you use for this project.)");

            // A new out-of-process connector is created for every file.
            var specFlowConnector = OutProcSpecFlowConnectorFactory.Create(new BelroDorDeveroomLogger(_tracer));

            var projectFolder = _specFlowBddProject.ProjectFolder;
            // A name relative to the project folder, or null when neither config file exists.
            var configFilePath = GetConfigFilePath(projectFolder);

            var result = specFlowConnector.RunGenerator(sourceFile.ProjectRelativePath, configFilePath, 
                _specFlowBddProject.CodeExtension, null, 
                projectFolder, _settings.SpecFlowGeneratorFolder, _specFlowBddProject.DefaultNamespace, true);
            if (result.IsFailed)
                throw new BelroDorException(ErrorCode.GenerationFailed, result.ErrorMessage);

            // A failed run throws above, so only successful generations are counted.
            _generatedFiles++;
        }

        /// <summary>
        /// Prefers specflow.json over App.config when both exist in the project folder.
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
            if(_generatedFiles > 0)
            {
                // find last number in version string
                var versionMatch = Regex.Match(_settings.SpecFlowGeneratorFolder, @"\d+\.\d+(\.\d+)?", RegexOptions.RightToLeft);
                // RightToLeft picks the last version-like number in the path, e.g.
                // '...\specflow\3.1.97\tools' gives '3.1.97'; a path with no such number reports
                // 'unknown'.
                var version = versionMatch.Success
                    ? versionMatch.Value
                    : "unknown";
                TelemetryServiceEvents.TrackFeatureSpecFlowFeatureFileGeneration(TelemetryService.Instance, version, _generatedFiles);
            }
        }
    }
}

/*
 * Generates code-behind for feature files by running the SpecFlow generator out of process through
 * a connector, and reports usage when disposed. GenerateFeatureFile first checks that the
 * configured generator folder is set and contains the generator DLL. It then runs the generator
 * for the file inside the project folder, using the project's code extension and default
 * namespace, and throws when the run fails. Successful runs are counted, and Dispose sends that
 * count, with a version number read from the folder path, to event tracking and telemetry.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Deveroom.VisualStudio.Connectors;
using Deveroom.VisualStudio.Diagonostics;
using Deveroom.VisualStudio.SpecFlowConnector.Models;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.SpecFlow.Generator
{
    public class DeveroomFeatureFileGenerator : IFeatureFileGenerator
    {
        private readonly BelroDorTracer _tracer;
        private readonly SyncSettings _settings;
        private readonly DotNetBddProject _specFlowBddProject;
        /// <summary>
        /// Counts only runs that finished without failure; Dispose reports nothing while it is
        /// zero.
        /// </summary>
        private int _generatedFiles = 0;

        public DeveroomFeatureFileGenerator(BelroDorTracer tracer, SyncSettings settings,
            DotNetBddProject specFlowBddProject)
        {
            _tracer = tracer;
            _settings = settings;
            _specFlowBddProject = specFlowBddProject;
        }

        public void GenerateFeatureFile(ISourceFile sourceFile)
        {
            _tracer.LogVerbose(
                $"Generating feature file '{sourceFile.ProjectRelativePath}' with tools '{_settings.SpecFlowGeneratorFolder}'");

            if (string.IsNullOrEmpty(_settings.SpecFlowGeneratorFolder))
                throw new BelroDorException(
                    "The SpecFlow generator folder was not specified and could not be detected automatically. " +
                    "Please specify the folder using the 'specFlow/specFlowGeneratorFolder' setting in the configuration file. " +
                    "(You should specify the 'tools' folder of the SpecFlow NuGet package you use for this project.)");

            if (!File.Exists(Path.Combine(_settings.SpecFlowGeneratorFolder, "TechTalk.SpecFlow.Generator.dll")))
                throw new BelroDorException(
                    $"The SpecFlow generator folder '{_settings.SpecFlowGeneratorFolder}' is not a valid SpecFlow installation " +
                    "('TechTalk.SpecFlow.Generator.dll' is missing). " +
                    "In the 'specFlow/specFlowGeneratorFolder' setting of your configuration you should specify the 'tools' folder " +
                    "of the SpecFlow NuGet package you use for this project.)");

            // A new connector is created for each file, and its log output is routed into the
            // tracer as verbose messages.
            var connector = OutProcSpecFlowConnectorFactory.Create(new BelroDorDeveroomLogger(_tracer));
            var projectFolder = _specFlowBddProject.ProjectFolder;
            var result = connector.RunGenerator(sourceFile.ProjectRelativePath,
                GetConfigFilePath(projectFolder),
                _specFlowBddProject.CodeExtension,
                null, projectFolder,
                _settings.SpecFlowGeneratorFolder,
                _specFlowBddProject.DefaultNamespace,
                true);
            // A failed run becomes a BelroDorException carrying the generator's error message, and
            // the counter is not incremented.
            if (result.IsFailed)
                throw new BelroDorException(result.ErrorMessage);
            _generatedFiles++;
        }

        /// <summary>
        /// Returns the config file name relative to the project folder, preferring specflow.json
        /// over App.config; null when neither exists in that folder.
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
            if (_generatedFiles > 0)
            {
                // Scanning right to left picks the last version-like number in the folder path,
                // for example '2.4.1' from a folder ending in SpecFlow.2.4.1/tools. The folder is
                // non-empty here, because a file is only counted after passing the folder checks.
                var match = Regex.Match(_settings.SpecFlowGeneratorFolder, @"\d+\.\d+(\.\d+)?", RegexOptions.RightToLeft);
                string version = match.Success ? match.Value : "unknown";
                EventTracker.TrackFeatureFileGeneration(_generatedFiles, version);
                TelemetryServiceEvents.TrackFeatureSpecFlowFeatureFileGeneration(TelemetryService.Instance, version, _generatedFiles);
            }
        }

        private class BelroDorDeveroomLogger : IDeveroomLogger
        {
            private readonly BelroDorTracer _tracer;
            public TraceLevel Level { get; } = TraceLevel.Verbose;

            public BelroDorDeveroomLogger(BelroDorTracer tracer)
            {
                _tracer = tracer;
            }

            /// <summary>
            /// The message level is ignored: every message, whatever its level, is written as
            /// verbose.
            /// </summary>
            public void Log(TraceLevel messageLevel, string message)
            {
                _tracer.LogVerbose(message);
            }
        }
    }
}

/*
 * Loads the SpecFlow project named in the sync settings, and detects a project file under the base
 * folder when none is given. Detection stores its result back into the shared settings, so later
 * calls and GetSourceDescription see the detected path.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class SpecFlowProjectFileLoader : IBddProjectLoader
    {
        private readonly SyncSettings _settings;
        private readonly BelroDorTracer _belroDorTracer;

        public SpecFlowProjectFileLoader(SyncSettings settings, BelroDorTracer belroDorTracer)
        {
            _settings = settings;
            _belroDorTracer = belroDorTracer;
        }

        private string GetProjectFilePath()
        {
            if (String.IsNullOrEmpty(_settings.ProjectFilePath))
            {
                var detector = new DotNetProjectFileDetector();
                // Writing the detected path into _settings makes detection run only once. After
                // this, GetSourceDescription switches from the folder form to the project form.
                _settings.ProjectFilePath = detector.FindProjectFile(_settings.BaseFolder);
                _belroDorTracer.LogDebug("Detected project file: " + _settings.ProjectFilePath);
            }

            return _settings.ProjectFilePath;
        }

        public IBddProject LoadProject()
        {
            // The path is resolved outside the try, so detection errors reach the caller
            // unwrapped.
            var projectFilePath = GetProjectFilePath();
            try
            {
                var reader = new MsBuildProjectReader();
                var project = reader.ReadSpecFlowProject(projectFilePath);
                // Logs three counts: all feature file entries, those not given by wildcard, and
                // those using design-time generation.
                _belroDorTracer.LogDebug($"From {projectFilePath} {project.FeatureFilesInternal.Count} files loaded ({project.FeatureFilesInternal.Count(ff => !ff.IsWildcardSpec)} explicitly specified), {project.FeatureFilesInternal.Count(ff => ff.DesignTimeGeneration)} with design-time generation.");
                return project;
            }
            catch (Exception ex)
            {
                // Any read failure becomes a BelroDorException, with the original error as the
                // inner exception.
                throw new BelroDorException($"Unable to load .NET (SpecFlow) project", ex);
            }
        }

        public string GetSourceDescription()
        {
            if (String.IsNullOrEmpty(_settings.ProjectFilePath))
                return ".NET/C# project in folder '" + _settings.BaseFolder + "'";
            return ".NET project '" + _settings.ProjectFilePath + "'";
        }
    }
}

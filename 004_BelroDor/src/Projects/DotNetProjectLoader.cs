/*
 * Shared loading flow for .NET projects. The project path comes from configuration or, when that
 * is empty, from detecting the single '.csproj' in the base folder. A reader supplied by the
 * subclass parses the file, and a summary of its source files is logged. Subclasses decide when
 * they apply and which reader to use, and can reuse the detector instance for that check.
 */
using System;
using System.Linq;
using BelroDor.Plugins;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    public abstract class DotNetProjectLoader : ISyncProjectLoader
    {
        protected readonly DotNetProjectFileDetector _dotNetProjectFileDetector = new DotNetProjectFileDetector();
        public virtual string ServiceDescription => ".NET project loader";

        public abstract bool CanProcess(SyncProjectLoaderArgs args);

        private string GetProjectFilePath(SyncProjectLoaderArgs args)
        {
            string projectFilePath = args.LocalConfiguration.ProjectFilePath;
            if (string.IsNullOrEmpty(projectFilePath))
            {
                projectFilePath = _dotNetProjectFileDetector.FindProjectFile(args.BaseFolder, args.CommandContext.FileSystem);
                args.Tracer.LogVerbose($"Detected project file: {projectFilePath}");
            }

            return projectFilePath;
        }

        public ISyncProject LoadProject(SyncProjectLoaderArgs args)
        {
            // Detection runs outside the try block, so its 'multiple files' or 'no file' errors
            // reach the caller unwrapped instead of as a load failure.
            string projectFilePath = GetProjectFilePath(args);

            try
            {
                DotNetSyncProject syncProject = CreateProjectReader(args).ReadProject(projectFilePath);
                TraceProjectDetails(args, projectFilePath, syncProject);
                return syncProject;
            }
            catch (Exception ex)
            {
                // Any failure while reading or tracing, including a BelroDorException, is wrapped,
                // and the original is kept as the inner exception.
                throw new BelroDorException(ErrorCode.ProjectUnableToLoadDotNetProject, "Unable to load .NET project", ex);
            }
        }

        protected virtual void TraceProjectDetails(SyncProjectLoaderArgs args, string projectFilePath, DotNetSyncProject dotNetSyncProject)
        {
            // Example: three files, one of them from a wildcard, log '3 files loaded (2 explicitly
            // specified)'.
            args.Tracer.LogVerbose($"From {projectFilePath} {dotNetSyncProject.DotNetProjectSourceFiles.Count} files loaded ({dotNetSyncProject.DotNetProjectSourceFiles.Count(ff => !ff.IsWildcardSpec)} explicitly specified).");

        }
        protected abstract IDotNetProjectReader CreateProjectReader(SyncProjectLoaderArgs args);

        public virtual string GetProjectDescription(SyncProjectLoaderArgs args)
        {
            // Follows GetProjectFilePath: without a configured path it names the folder, because
            // no file has been detected yet at this point.
            if (string.IsNullOrEmpty(args.LocalConfiguration.ProjectFilePath))
                return $".NET/C# project in folder '{args.BaseFolder}'";
            return $".NET project '{args.LocalConfiguration.ProjectFilePath}'";
        }
    }
}

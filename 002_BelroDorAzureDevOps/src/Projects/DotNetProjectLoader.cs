/*
 * Base loader that turns a .NET project file into an IBddProject. It takes the path from the
 * feature file source or detects it in the base folder, hands it to a reader that subclasses
 * supply, and logs what was loaded. Any failure while reading surfaces as BelroDorException, with
 * the original as inner exception.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Projects
{
    public abstract class DotNetProjectLoader : IBddProjectLoader
    {
        protected readonly DotNetProjectFileDetector _dotNetProjectFileDetector = new DotNetProjectFileDetector();

        public abstract bool CanProcess(BddProjectLoaderArgs args);

        public virtual string ServiceDescription => ".NET project loader";

        private string GetProjectFilePath(BddProjectLoaderArgs args)
        {
            string projFile = args.FeatureFileSource.FilePath;
            if (string.IsNullOrEmpty(projFile))
            {
                // Detection runs outside the try block in LoadProject, so its 'none' or 'several'
                // errors reach the caller unwrapped.
                projFile = _dotNetProjectFileDetector.FindProjectFile(args.BaseFolder);
                args.Tracer.LogVerbose($"Detected project file: {projFile}");
            }
            return projFile;
        }

        public IBddProject LoadProject(BddProjectLoaderArgs args)
        {
            string projFile = GetProjectFilePath(args);

            try
            {
                var specFlowProject = CreateProjectReader(args).ReadProject(projFile);
                TraceProjectDetails(args, projFile, specFlowProject);
                return specFlowProject;
            }
            catch (Exception ex)
            {
                throw new BelroDorException($"Unable to load .NET project", ex);
            }
        }

        protected virtual void TraceProjectDetails(BddProjectLoaderArgs args, string projectFilePath, DotNetBddProject specFlowProject)
        {
            // Logs the count of all loaded files and, in parentheses, the count of those listed by
            // name rather than matched by a wildcard or a folder scan.
            args.Tracer.LogVerbose($"From {projectFilePath} {specFlowProject.DotNetProjectSourceFiles.Count} files loaded ({specFlowProject.DotNetProjectSourceFiles.Count(ff => !ff.IsWildcardSpec)} explicitly specified).");
        }

        protected virtual IDotNetProjectReader CreateProjectReader()
        {
            // Subclasses override this or the args overload; if they override neither, LoadProject
            // fails with this exception wrapped.
            throw new NotSupportedException();
        }

        protected virtual IDotNetProjectReader CreateProjectReader(BddProjectLoaderArgs args)
        {
            return CreateProjectReader();
        }

        public virtual string GetSourceDescription(BddProjectLoaderArgs args)
        {
            return string.IsNullOrEmpty(args.FeatureFileSource.FilePath)
                ? $".NET/C# project in folder '{args.BaseFolder}'"
                : $".NET project '{args.FeatureFileSource.FilePath}'";
        }
    }
}

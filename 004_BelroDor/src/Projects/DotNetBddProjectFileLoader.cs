/*
 * Decides when a .NET BDD project applies and supplies the reader that parses it; the loading
 * itself is inherited from DotNetProjectLoader.
 */
using BelroDor.IO;
using BelroDor.Tracing;

namespace BelroDor.Projects
{
    public class DotNetBddProjectFileLoader : DotNetProjectLoader
    {
        public override string ServiceDescription => ".NET BDD (SpecFlow/Reqnroll) project loader";

        public override bool CanProcess(SyncProjectLoaderArgs args)
        {
            // && binds tighter than ||, so the path and file checks apply only to AutoDetect; with
            // 'ProjectFile' the result is true even if no project file exists.
            return
                args.LocalConfiguration.IsType("ProjectFile") ||
                args.LocalConfiguration.IsType("AutoDetect") &&
                    (!string.IsNullOrEmpty(args.LocalConfiguration.ProjectFilePath) || _dotNetProjectFileDetector.HasProjectFiles(args.BaseFolder, args.CommandContext.FileSystem));
        }

        protected override IDotNetProjectReader CreateProjectReader(SyncProjectLoaderArgs args)
        {
            return new DotNetBddProjectReader(args.Tracer, args.CommandContext.FileSystem);
        }
    }
}

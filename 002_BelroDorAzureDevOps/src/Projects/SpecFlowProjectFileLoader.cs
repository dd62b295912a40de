/*
 * Project loader that accepts an explicit ProjectFile source. It also accepts an AutoDetect source
 * that either names a file path or has project files in its base folder; the folder is scanned
 * only when no path is given. Projects are read with SpecFlowProjectReader, which receives the
 * tracer.
 */
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Projects
{
    public class SpecFlowProjectFileLoader : DotNetProjectLoader
    {
        public override string ServiceDescription => ".NET (SpecFlow) project loader";

        public override bool CanProcess(BddProjectLoaderArgs args)
        {
            return args.FeatureFileSource.IsType("ProjectFile") ||
                  (args.FeatureFileSource.IsType("AutoDetect") && (!string.IsNullOrEmpty(args.FeatureFileSource.FilePath) ||
                                                                   _dotNetProjectFileDetector.HasProjectFiles(args.BaseFolder)));
        }

        protected override IDotNetProjectReader CreateProjectReader(BddProjectLoaderArgs args)
        {
            return new SpecFlowProjectReader(args.Tracer);
        }
    }
}

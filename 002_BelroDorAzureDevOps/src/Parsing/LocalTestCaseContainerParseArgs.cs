/*
 * Arguments for choosing a container parser: the project and source file to parse, plus the
 * synchronization context held by the base class. Project and source file must not be null. The
 * description, e.g. "source file 'Features/Login.feature'", appears in service-not-found errors.
 */
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Parsing
{
    public class LocalTestCaseContainerParseArgs : ServiceArgs
    {
        public IBddProject BddProject { get; }
        public ISourceFile SourceFile { get; }

        public LocalTestCaseContainerParseArgs(IBddProject bddProject, ISourceFile sourceFile, ISynchronizationContext context)
            : base(context)
        {
            BddProject = bddProject ?? throw new System.ArgumentNullException(nameof(bddProject));
            SourceFile = sourceFile ?? throw new System.ArgumentNullException(nameof(sourceFile));
        }

        public override string GetDescription()
        {
            return $"source file '{SourceFile.ProjectRelativePath}'";
        }
    }
}

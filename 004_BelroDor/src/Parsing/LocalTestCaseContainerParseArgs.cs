using BelroDor.Plugins;
using System;
using BelroDor.Projects;
using BelroDor.Synchronization;

#nullable enable

namespace BelroDor.Parsing
{
    /// <summary>
    /// Represents the arguments for a local test case container parse actions.
    /// </summary>
    public class LocalTestCaseContainerParseArgs : ServiceArgs
    {
        /// <summary>
        /// Gets the BDD project for the container.
        /// </summary>
        public IBddProject BddProject { get; }
        /// <summary>
        /// Gets the source file for the container.
        /// </summary>
        public ISourceFile SourceFile { get; }

        public LocalTestCaseContainerParseArgs(IBddProject bddProject, ISourceFile sourceFile, ISynchronizationContext context)
            : base(context)
        {
            // Both values are required; a null fails here at construction rather than later when
            // parsing.
            BddProject = bddProject ?? throw new ArgumentNullException(nameof(bddProject));
            SourceFile = sourceFile ?? throw new ArgumentNullException(nameof(sourceFile));
        }

        public override string GetDescription()
        {
            // Uses the project-relative path so messages point at the file inside the project.
            return $"source file '{SourceFile.ProjectRelativePath}'";
        }
    }
}

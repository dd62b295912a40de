/*
 * Carries the project and source reference that a parser needs. Both are required, and the
 * constructor throws ArgumentNullException on null.
 */
using System;
using BelroDor.Plugins;
using BelroDor.Projects;
using BelroDor.Synchronization;

namespace BelroDor.Parsing
{
    public class SourceDocumentParserArgs : ServiceArgs
    {
        public SourceDocumentParserArgs(ISyncProject project, ISourceReference sourceReference, ICommandContext context) : base(context)
        {
            Project = project ?? throw new ArgumentNullException(nameof(project));
            SourceReference = sourceReference ?? throw new ArgumentNullException(nameof(sourceReference));
        }

        public ISyncProject Project { get; }

        public ISourceReference SourceReference { get; }

        /// <summary>
        /// Names the document by its project-relative path.
        /// </summary>
        public override string GetDescription()
        {
            return $"source document '{SourceReference.ProjectRelativePath}'";
        }
    }
}

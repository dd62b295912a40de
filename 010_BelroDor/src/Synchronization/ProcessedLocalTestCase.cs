/*
 * Pairs a test-case identifier with a local artifact and its source document as input for
 * expression evaluation. The context-based constructor falls back to the context's identifier when
 * no id is given, then throws ArgumentNullException if the id, local artifact or source document
 * is still null.
 */
#nullable disable
using BelroDor.Expressions;
using BelroDor.Parsing;
using System;

namespace BelroDor.Synchronization
{
    public class ProcessedLocalTestCase : LocalTestCaseExpressionInput
    {
        public ProcessedLocalTestCase(TestCaseIdentifier id, ILocalArtifact localArtifact, ISourceDocument sourceDocument) : base(sourceDocument, localArtifact)
        {
            Id = id;
        }
        public ManagedWorkItemIdentifier Id { get; }
        public ProcessedLocalTestCase(IArtifactSyncContext context, TestCaseIdentifier id) : this(id ?? context.Identifier.AsTestCaseIdentifier(), context.LocalArtifact, context.SourceDocument)
        {
            // These checks run after the chained constructor has already passed the values to the
            // base. The parameter name reported is id even when the missing value came from the
            // context fallback.
            if (Id == null)
                throw new ArgumentNullException(nameof(id));
            if (context.LocalArtifact == null)
                throw new ArgumentNullException(nameof(context.LocalArtifact));
            if (context.SourceDocument == null)
                throw new ArgumentNullException(nameof(context.SourceDocument));
        }
    }
}

/*
 * Adapts a source document and an optional local artifact into the input that test case
 * expressions are evaluated against. Name and Tags come from the artifact and are null when there
 * is none, while the source reference comes from the document. Sub-inputs are produced only when
 * the artifact provides them, and this document is passed along.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Synchronization;

namespace BelroDor.Expressions
{
    public class LocalTestCaseExpressionInput : ILocalTestCaseExpressionInput, ISubExpressionInputProvider<ILocalTestCaseExpressionInput>
    {
        public LocalTestCaseExpressionInput(ISourceDocument sourceDocument, ILocalArtifact? localArtifact = null)
        {
            // A null document throws, but the artifact may be null.
            this.SourceDocument = sourceDocument ?? throw new ArgumentNullException(nameof(sourceDocument));
            this.LocalArtifact = localArtifact;
        }

        public LocalTestCaseExpressionInput(IArtifactSyncContext artifactSyncContext)
            : this(artifactSyncContext.SourceDocument, artifactSyncContext.LocalArtifact) { }

        public ISourceDocument SourceDocument { get; }

        public ILocalArtifact? LocalArtifact { get; }

        public ISourceReference SourceReference => this.SourceDocument.SourceReference;

        public IEnumerable<string>? Tags => this.LocalArtifact?.Tags.Select(t => t.Name);

        public string? Name => this.LocalArtifact?.Name;

        public IEnumerable<ILocalTestCaseExpressionInput>? GetSubInputs()
        {
            return (this.LocalArtifact as ISubLocalTestCaseExpressionInputProvider)?.GetSubInputs(this.SourceDocument);
        }
    }
}

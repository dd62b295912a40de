/*
 * Bundles what synchronizing one local artifact with its managed work item needs, from its source
 * document to the field updaters to apply.
 */
using BelroDor.Analyzing;
using BelroDor.Parsing;

namespace BelroDor.Synchronization;

public interface IArtifactSyncContext
{
    ICommandContext CommandContext { get; }
    ISourceDocument SourceDocument { get; }
    ILocalArtifact LocalArtifact { get; }
    ManagedWorkItemIdentifier Identifier { get; }
    ArtifactSyncData LocalArtifactSyncData { get; }
    IFieldUpdater[] FieldUpdaters { get; }
}

/*
 * Holds the per-artifact state of one synchronization pass: the local artifact, its source
 * document and the shared command context are fixed at construction, while the synchronizer, sync
 * data, field updaters, links and test steps are filled in later by the steps that use them.
 */
using BelroDor.Analyzing;
using static BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Synchronization;

public class ArtifactSyncContext : IArtifactSyncContext
{
    private const int MAXIMUM_RETRY_ATTEMPT = 3;
    private ManagedWorkItemIdentifier? _identifier;
    private string? _linkPrefix;
    private int _retryCount;

    public ArtifactSyncContext(ILocalArtifact localArtifact, ISourceDocument sourceDocument, ICommandContext commandContext, bool evaluationOverLimitSkipped = false, Term? targetTerm = null)
    {
        LocalArtifact = localArtifact;
        SourceDocument = sourceDocument;
        CommandContext = commandContext;
        this.EvaluationOverLimitSkipped = evaluationOverLimitSkipped;
        // A null target term falls back to the test case term.
        TargetTerm = targetTerm ?? Terms.TestCase;
        LocalTestCaseContainerUpdateActions = [];
        TestSteps = [];
    }


    public ILocalArtifact LocalArtifact { get; }
    public ISourceDocument SourceDocument { get; }
    public ICommandContext CommandContext { get; }
    public bool EvaluationOverLimitSkipped { get; }
    public Term TargetTerm { get; }

    public ManagedWorkItemSynchronizer? Synchronizer { get; set; }
    public bool ShouldLinkToBranch { get; set; }

    public ManagedWorkItemIdentifier? Identifier
    {
        // An explicitly set identifier takes precedence; otherwise the synchronizer's id is used,
        // and the result is null while neither is available.
        get => _identifier ?? Synchronizer?.Id;
        set => _identifier = value;
    }

    public string? LinkPrefix
    {
        // An explicitly set prefix wins over the one from the artifact's existing id link.
        get => _linkPrefix ?? LocalArtifact.IdLink?.LinkPrefix;
        set => _linkPrefix = value;
    }

    public IBelroDorSettings Settings => CommandContext.Settings;
    public ArtifactSyncData? LocalArtifactSyncData { get; set; }
    public List<(string Id, Action<ISourceDocumentUpdater> UpdateCursor)> LocalTestCaseContainerUpdateActions { get; }
    public IFieldUpdater[]? FieldUpdaters { get; set; }
    public List<LinkOnChangeLinkConfiguration>? LinksOnChange { get; set; }
    public List<TestStepData>? TestSteps { get; set; }

    /// <summary>
    /// Allows at most three retries per context: the first three calls return true and any later
    /// call returns false, because the counter is never reset.
    /// </summary>
    public bool IncrementRetry()
    {
        if (_retryCount >= MAXIMUM_RETRY_ATTEMPT)
            return false;

        Interlocked.Increment(ref _retryCount);
        return true;
    }
}

/*
 * Carries the state of a single command run that every artifact sync shares: injected services,
 * settings, license and remote connection, plus thread-safe caches of work item titles and links.
 * Several services are resolved from the object container on each access rather than stored. Links
 * are gathered into concurrent dictionaries of immutable arrays, so parallel tasks can append
 * entries without extra locking.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using BoDi;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Configuration.Wizards;
using BelroDor.Integration;
using BelroDor.IO;
using BelroDor.Licensing;
using BelroDor.Projects;
using BelroDor.PublishTestResults;
using BelroDor.Tasks;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Synchronization;

public class CommandContext : ICommandContext
{
    public CommandContext(TaskQueue taskQueue, IBelroDorTracer tracer, BelroDorSettings settings, IObjectContainer objectContainer, SummaryAggregator summaryAggregator, IFileSystem fileSystem)
    {
        FileSystem = fileSystem;
        SummaryAggregator = summaryAggregator;
        TaskQueue = taskQueue;
        Tracer = tracer;
        Settings = settings;
        ObjectContainer = objectContainer;
        WorkItemTitleCache = new ConcurrentDictionary<WorkItemIdentifier, string>();
        SpecifiedLinks = new ConcurrentDictionary<WorkItemIdentifier, ImmutableArray<(WorkItemIdentifier SourceIdentifier, string SourceType, LinkData LinkData)>>();
        InheritedTestCaseLinks = new ConcurrentDictionary<string, ImmutableArray<(LinkData LinkData, bool IsReadOnlyTarget)>>();
    }

    public IFileSystem FileSystem { get; }
    public SummaryAggregator SummaryAggregator { get; }
    public TaskQueue TaskQueue { get; }
    public IBelroDorTracer Tracer { get; }
    /// <summary>
    /// Resolved from the container on every access; the container decides whether the same instance
    /// is returned.
    /// </summary>
    public ITagServices TagServices => ObjectContainer.Resolve<ITagServices>();
    public IBelroDorSettings Settings { get; }
    public IObjectContainer ObjectContainer { get; }
    public SyncAction SyncAction { get; set; }

    /// <summary>
    /// The command name is derived from the current sync action each time it is read, so it follows
    /// later changes to SyncAction.
    /// </summary>
    public string Command => GetCommand(this.SyncAction);

    /// <summary>
    /// A few actions have fixed names, for example LicenseCheck maps to "version" and ReLink to
    /// "re-link"; any other action becomes its enum name in lowercase.
    /// </summary>
    private string GetCommand(SyncAction action) => this.SyncAction switch
    {
        SyncAction.PublishTestResults => "publish-test-results",
        SyncAction.ReLink => "re-link",
        SyncAction.LicenseCheck => "version",
        SyncAction.Push => "push",
        SyncAction.Pull => "pull",
        _ => action.ToString().ToLowerInvariant()
    };

    public TaskResult? ExecuteResult { get; set; }

    /// <summary>
    /// True as soon as either a source file filter or a local test case filter is configured.
    /// </summary>
    public bool IsFilteredCommand => Settings.AsSyncSettings().SourceFileFilter != null || Settings.AsSyncSettings().LocalTestCaseFilter != null;

    public ParallelTaskManager ParallelTaskManager => ObjectContainer.Resolve<ParallelTaskManager>();
    public LicenseInfo? License { get; set; }
    /// <summary>
    /// Without a loaded license the type is None, and the scenario limit below is derived from that
    /// type.
    /// </summary>
    public LicenseType LicenseType => License?.LicenseType ?? LicenseType.None;
    public int LicenseScenarioLimit => SummaryAggregator.GetScenarioLimit(this.LicenseType);
    public IRemoteConnection? RemoteConnection { get; set; }
    public RemoteScopeManager RemoteScopeManager => ObjectContainer.Resolve<RemoteScopeManager>();

    /// <summary>
    /// Value is true when accessing the remote UI was required to resolve credentials from user config
    /// </summary>
    public bool CredentialsResolvedFromUserConfig { get; set; }

    /// <summary>
    /// TFS remotes that were considered.
    /// Is available only when at least one remote was tried and useremotecfg was active and the push allowed it (i.e. backlog and manual)
    /// </summary>
    public KnownRemoteConfiguration[]? ConsideredRemotesFromUserConfig { get; set; }

    /// <summary>
    /// Concurrent so that parallel artifact tasks can cache and read work item titles at the same
    /// time.
    /// </summary>
    public ConcurrentDictionary<WorkItemIdentifier, string> WorkItemTitleCache { get; }
    public ISyncProject? Project { get; set; }
    IPublishTestResultContext ICommandContext.PublishTestResultContext => PublishTestResultContext;
    public PublishTestResultContext? PublishTestResultContext { get; set; }
    public BelroDorConfigFileWriter? ConfigFileWriter { get; set; }
    public BelroDorConfigFileWriter? UserSpecificConfigFileWriter { get; set; }
    public InitializeConfigContext? InitializeConfigContext { get; set; }
    public ConfigUpgradeContext? UpgradeConfigContext { get; set; }

    /// <summary>
    /// Keyed by the link target; each entry lists every source work item that declared a link to
    /// that target, together with the source type and link data.
    /// </summary>
    public ConcurrentDictionary<WorkItemIdentifier, ImmutableArray<(WorkItemIdentifier SourceIdentifier, string SourceType, LinkData LinkData)>> SpecifiedLinks { get; }
    /// <summary>
    /// Keyed by a path string; each entry lists the links inherited under that path and whether
    /// each target is read-only.
    /// </summary>
    public ConcurrentDictionary<string, ImmutableArray<(LinkData LinkData, bool IsReadOnlyTarget)>> InheritedTestCaseLinks { get; }

    /// <summary>
    /// Groups links by their target: the first link to a target creates a one-element array, and
    /// each later one is appended by replacing the stored array with a copy that has the new item.
    /// Duplicates are kept.
    /// </summary>
    public void RegisterSpecifiedLink(WorkItemIdentifier sourceIdentifier, LinkData linkData, string sourceType)
    {
        var target = linkData.WorkItemIdentifier;
        SpecifiedLinks.AddOrUpdate(target, _ => [(sourceIdentifier, sourceType, linkData)], (_, list) => list.Add((sourceIdentifier, sourceType, linkData)));
    }
}

/*
 * Holds the state shared across one synchronization run: the settings, tracer, task queue, summary
 * aggregator and object container passed in at construction, plus mutable properties that steps
 * set as the run proceeds, such as the license, remote connection, project, test case container
 * and config writers. Several service properties are not stored but resolved from the object
 * container on every read, so what they return follows the container's registrations. Links
 * declared in sources are collected through RegisterSpecifiedLink into a map keyed by link target,
 * and the current action is turned into its command name.
 */
using System.Collections.Generic;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Configuration.Wizards;
using BelroDor.Integration;
using BelroDor.IO;
using BelroDor.Licensing;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.PublishTestResults;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Tracing;
using BelroDor.Utils;
using BoDi;

namespace BelroDor.Synchronization;

public class SynchronizationContext : ISynchronizationContext
{
    /// <summary>
    /// Resolved from the container on each access rather than held in a field, like the other
    /// container-backed properties below.
    /// </summary>
    public IFileSystem FileSystem => ObjectContainer.Resolve<IFileSystem>();
    public SummaryAggregator SummaryAggregator { get; }
    public TaskQueue TaskQueue { get; }
    public IBelroDorTracer Tracer { get; }
    public ITagServices TagServices => ObjectContainer.Resolve<ITagServices>();
    public ISyncSettings Settings { get; }
    public IObjectContainer ObjectContainer { get; }
    public Dictionary<WorkItemIdentifier, string> WorkItemTitleCache { get; } = new Dictionary<WorkItemIdentifier, string>();

    public Dictionary<WorkItemIdentifier, List<(WorkItemIdentifier sourceIdentifier, string sourceType, LinkData linkData)>> SpecifiedLinks { get; } = new Dictionary<WorkItemIdentifier, List<(WorkItemIdentifier sourceIdentifier, string sourceType, LinkData linkData)>>();

    public Dictionary<string, List<(LinkData linkData, bool direct)>> InheritedTestCaseLinks { get; } = new Dictionary<string, List<(LinkData linkData, bool direct)>>();
    public SyncAction SyncAction { get; set; }
    public string Command => GetCommand(SyncAction);
    public TaskResult ExecuteResult { get; set; }
    /// <summary>
    /// True when either a source file filter or a local test case filter is set; both are read from
    /// the concrete settings returned by AsSyncSettings.
    /// </summary>
    public bool IsFilteredCommand => Settings.AsSyncSettings().SourceFileFilter != null || Settings.AsSyncSettings().LocalTestCaseFilter != null;
    public ParallelTaskManager ParallelTaskManager => ObjectContainer.Resolve<ParallelTaskManager>();
    public LicenseInfo License { get; set; }
    /// <summary>
    /// With no license assigned the run is treated as Free, and LicenseScenarioLimit derives its
    /// limit from this type.
    /// </summary>
    public LicenseType LicenseType => License?.LicenseType ?? LicenseType.Free;
    public int LicenseScenarioLimit => SummaryAggregator.GetScenarioLimit(LicenseType);
    public IRemoteConnection RemoteConnection { get; set; }
    public RemoteScopeManager RemoteScopeManager => ObjectContainer.Resolve<RemoteScopeManager>();
    public bool CredentialsResolvedFromUserConfig { get; set; }
    public KnownRemoteConfiguration[] ConsideredRemotesFromUserConfig { get; set; }
    public IBddProject BddProject { get; set; }
    public ILocalTestCaseContainer LocalTestCaseContainer { get; set; }
    public bool LocalTestCaseContainerUpdated { get; set; }
    IPublishTestResultContext ISynchronizationContext.PublishTestResultContext => PublishTestResultContext;
    public PublishTestResultContext PublishTestResultContext { get; set; }
    public BelroDorConfigFileWriter ConfigFileWriter { get; set; }
    public BelroDorConfigFileWriter UserSpecificConfigFileWriter { get; set; }
    public InitializeConfigContext InitializeConfigContext { get; set; }
    public ConfigUpgradeContext UpgradeConfigContext { get; set; }

    public SynchronizationContext(TaskQueue taskQueue, IBelroDorTracer tracer, SyncSettings settings, IObjectContainer objectContainer, SummaryAggregator summaryAggregator)
    {
        TaskQueue = taskQueue;
        Tracer = tracer;
        Settings = settings;
        ObjectContainer = objectContainer;
        SummaryAggregator = summaryAggregator;
    }

    /// <summary>
    /// Groups links by their target: the key is the link's own WorkItemIdentifier, not the
    /// source's, so every source pointing at the same work item lands in one list. The list is
    /// created on first use and entries are appended without a duplicate check, so registering the
    /// same link twice stores it twice.
    /// </summary>
    public void RegisterSpecifiedLink(WorkItemIdentifier sourceIdentifier, LinkData linkData, string sourceType)
    {
        var targetIdentifier = linkData.WorkItemIdentifier;

        if (!SpecifiedLinks.TryGetValue(targetIdentifier, out var sourceList))
        {
            sourceList = new List<(WorkItemIdentifier, string, LinkData)>();
            SpecifiedLinks.Add(targetIdentifier, sourceList);
        }

        sourceList.Add((sourceIdentifier, sourceType, linkData));
    }

    /// <summary>
    /// Actions with fixed names are mapped here, and LicenseCheck is reported as version. Any other
    /// action falls back to its enum member name in lower case, with no hyphens inserted.
    /// </summary>
    private string GetCommand(SyncAction action)
    {
        switch (action)
        {
            case SyncAction.PublishTestResults:
                return "publish-test-results";
            case SyncAction.ReLink:
                return "re-link";
            case SyncAction.LicenseCheck:
                return "version";
            case SyncAction.Push:
                return "push";
            case SyncAction.Pull:
                return "pull";
            default:
                return action.ToString().ToLowerInvariant();
        }
    }
}

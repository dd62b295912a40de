/*
 * Holds the shared state of one synchronization run. The task queue, tracer, settings, dependency
 * container and summary aggregator are fixed at construction. Mutable slots such as the license,
 * action, remote connection, project and local test case container are filled in by later steps.
 * Some properties are routed through the BoDi object container instead of a field. The extension
 * methods let code that holds only the interface reach the concrete class and the remote
 * connection's services. They throw a BelroDorException instead of returning null when the context
 * has the wrong type or the connection is missing.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Integration;
using BelroDor.AzureDevOps.Licensing;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.SpecFlow.Generator;
using BelroDor.AzureDevOps.Utils;
using BoDi;

namespace BelroDor.AzureDevOps.Synchronization;

public class SynchronizationContext : ISynchronizationContext
{
    public SummaryAggregator SummaryAggregator { get; }
    public TaskQueue TaskQueue { get; }
    public IBelroDorTracer Tracer { get; }
    /// <summary>
    /// Resolved again from the container on every read rather than cached, so it reflects whatever
    /// is registered at the time of the call.
    /// </summary>
    public ITagServices TagServices => ObjectContainer.Resolve<ITagServices>();
    public ISyncSettings Settings { get; }
    public IObjectContainer ObjectContainer { get; }
    public LicenseInfo License { get; set; }
    public SyncAction SyncAction { get; set; }
    public TaskResult ExecuteResult { get; set; }
    public IRemoteConnection RemoteConnection { get; set; }
    /// <summary>
    /// The container is the only store for this value: the setter registers the instance, and the
    /// getter uses ResolveIfRegistered, so it returns null while nothing has been set.
    /// </summary>
    public StaticTestSuiteSynchronizer StaticTestSuiteSynchronizer { get => ObjectContainer.ResolveIfRegistered<StaticTestSuiteSynchronizer>(); set => ObjectContainer.RegisterInstanceAs(value); }
    public IBddProject BddProject { get; set; }
    public IFeatureFileGenerator FeatureFileGenerator { get; set; }
    public ILocalTestCaseContainer LocalTestCaseContainer { get; set; }
    public bool LocalTestCaseContainerUpdated { get; set; }
    public PublishTestResultContext PublishTestResultContext { get; set; }
    public BelroDorConfigFileWriter ConfigFileWriter { get; set; }
    /// <summary>
    /// Created once per context and shared for the whole run; nothing here removes entries, so
    /// titles stay cached until the context is dropped.
    /// </summary>
    public Dictionary<WorkItemIdentifier, string> WorkItemTitleCache { get; } = new Dictionary<WorkItemIdentifier, string>();

    /// <summary>
    /// Takes the concrete BelroDorTracer and SyncSettings but exposes them only through the
    /// interface-typed properties.
    /// </summary>
    public SynchronizationContext(TaskQueue taskQueue, BelroDorTracer tracer, SyncSettings settings, IObjectContainer objectContainer, SummaryAggregator summaryAggregator)
    {
        TaskQueue = taskQueue;
        Tracer = tracer;
        Settings = settings;
        ObjectContainer = objectContainer;
        SummaryAggregator = summaryAggregator;
    }
}

public static class SynchronizationContextExtensions
{
    public static SynchronizationContext AsSynchronizationContext(this ISynchronizationContext context)
    {
        // The pattern test also fails for a null context, so null gets the same exception as a
        // foreign implementation.
        if (context is not SynchronizationContext interactiveSynchronization)
            throw new BelroDorException("The synchronization context is not an SynchronizationContext.");
        return interactiveSynchronization;
    }
    public static ITfsServiceProvider GetTfsServiceProvider(this ISynchronizationContext context)
    {
        // The as-cast yields null both when RemoteConnection is unset and when the connection does
        // not implement ITfsServiceProvider, and both cases raise the same exception.
        var tfsServiceProvider = context.AsSynchronizationContext().RemoteConnection as ITfsServiceProvider;
        if (tfsServiceProvider == null)
            throw new BelroDorException("ITfsServiceProvider is not available on the synchronization context");
        return tfsServiceProvider;
    }
    public static IIntegrationServices GetIntegrationServices(this ISynchronizationContext context)
    {
        var remoteConnection = context.AsSynchronizationContext().RemoteConnection;
        // Only a missing connection is checked here; the IntegrationServices value is returned as
        // the connection supplies it.
        if (remoteConnection == null)
            throw new BelroDorException("IIntegrationServices is not available on the synchronization context");
        return remoteConnection.IntegrationServices;
    }
}

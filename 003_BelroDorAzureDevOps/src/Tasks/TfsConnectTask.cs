/*
 * Opens the remote connection and publishes it for later tasks. It is registered in the object
 * container, also as ITfsServiceProvider when it implements that, and stored on the context. The
 * credentials provider is chosen and placed in the settings before connecting. A BelroDorException
 * while connecting ends the whole run with FailedAndQuit. Dry-run mode only adds a warning after a
 * successful connection.
 */
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Integration;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks;

[BelroDorTask(1)]
public class TfsConnectTask : BelroDorTaskBase
{
    private readonly IRemoteConnectionFactory _remoteConnectionFactory;
    private readonly ConsoleInteractiveCredentialsProvider _consoleInteractiveCredentialsProvider;

    public TfsConnectTask(IRemoteConnectionFactory remoteConnectionFactory, ConsoleInteractiveCredentialsProvider consoleInteractiveCredentialsProvider)
    {
        _remoteConnectionFactory = remoteConnectionFactory;
        _consoleInteractiveCredentialsProvider = consoleInteractiveCredentialsProvider;
    }

    public override TaskResult Perform(SynchronizationContext context)
    {
        context.Tracer.TraceTaskStartMessage(this, "Connecting to Azure DevOps project " + context.Settings.TfsProjectUrl + "...");

        // Runs before OpenRemoteConnection, so the chosen provider is already in the settings when
        // the connection is opened.
        InitializeInteractiveAuthentication(context.Settings.AsSyncSettings());

        try
        {
            IRemoteConnection remoteConnection = _remoteConnectionFactory.OpenRemoteConnection();
            context.ObjectContainer.RegisterInstanceAs<IRemoteConnection>(remoteConnection);
            // Only connections that also implement ITfsServiceProvider are registered under that
            // interface.
            if (remoteConnection is ITfsServiceProvider tfsServiceProvider)
                context.ObjectContainer.RegisterInstanceAs<ITfsServiceProvider>(tfsServiceProvider);

            context.RemoteConnection = remoteConnection;
            TelemetryServiceEvents.TrackLicenseConnect(TelemetryService.Instance, remoteConnection);
        }
        catch (BelroDorException ex)
        {
            // Only BelroDorException is handled here; any other exception propagates out of the
            // task.
            context.Tracer.TraceTaskDoneMessage(this, "Connection or authentication to server failed.", TraceHighlight.Failed, ex);
            return TaskResult.FailedAndQuit;
        }

        if (context.Settings.IsDryRun)
        {
            context.Tracer.TraceTaskMessage(this, "BelroDor works in dry-run mode. No actual change is made either to Azure DevOps or to the local test files (feature files).", TraceHighlight.Warning);
        }

        context.Tracer.TraceTaskDoneMessage(this, "Done.", TraceHighlight.Positive);
        return TaskResult.Completed;
    }

    /// <summary>
    /// True only on Windows when not running on .NET Core. Everywhere else the console provider is
    /// used.
    /// </summary>
    public static bool IsInteractiveAuthenticationSupported()
    {
        return PlatformHelper.IsRunningOnWindows() && !PlatformHelper.IsRunningOnDotNetCore();
    }

    private void InitializeInteractiveAuthentication(SyncSettings settings)
    {
        ITfsInteractiveCredentialsProvider authenticator = IsInteractiveAuthenticationSupported()
            ? new TfsInteractiveCredentialsProvider()
            : _consoleInteractiveCredentialsProvider;

        settings.InteractiveCredentialsProvider = authenticator;
    }
}

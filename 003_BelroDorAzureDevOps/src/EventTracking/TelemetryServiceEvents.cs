/*
 * Turns the tool's runtime state into telemetry. Extension methods on ITelemetryService do one of
 * two things: some send an event at once through TrackEvent or TrackException, and others only
 * store values in the static TelemetryContext. SetDefaultProperties and SetDynamicProperties copy
 * that stored context onto outgoing ITelemetry items, so operation telemetry carries the license,
 * flags, remote server, authentication details and accumulated metrics. Every property and metric
 * uses a short key from the constants below. The SetValue and SetBoolFlag helpers add a key only
 * when there is something to report. A value stored in the context appears only on telemetry
 * populated after it was set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Configuration.CustomizationsConfiguration;
using BelroDor.AzureDevOps.Integration;
using BelroDor.AzureDevOps.Licensing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.EventTracking;

/// <summary>
/// Holds no state of its own; everything shared lives in TelemetryContext, so a call made anywhere
/// in the process changes what later telemetry carries.
/// </summary>
public static class TelemetryServiceEvents
{
    #region Properties
    /// <summary>
    /// Property keys are sent verbatim as dictionary keys on events and operations, so changing a
    /// value changes the key every event carries.
    /// </summary>
    public const string PropDotNet = "net";
    public const string PropDotNetRuntime = "net_runt";
    public const string PropBuildServer = "build_srv";

    public const string PropLicenseType = "lic_type";
    public const string PropProjectType = "prj_type";
    public const string PropSourceFileType = "src_f_type";
    public const string PropRunningInDockerContainer = "docker";
    public const string PropLicenseConnectedBy = "lic_connby";
    public const string PropLicenseRequestedBy = "lic_reqby";
    public const string PropLicenseSupportCode = "lic_suppc";
    public const string PropRemoteServer = "rem_srv";
    public const string PropRemoteServerApiVersion = "rem_api";
    public const string PropRemoteScope = "rem_scope";
    public const string PropDisableStats = "no_stat";
    public const string PropDryRun = "dry_run";
    public const string PropDisableLocalChanges = "dis_loc_ch";
    public const string PropEvaluationMode = "eval_mode";
    public const string PropVerbose = "verbose";
    public const string PropFeatureName = "feat_name";
    public const string PropToolFilterLocalTestCase = "filt_tc";
    public const string PropToolFilterSourceFile = "filt_src_f";
    public const string PropToolPluginPluginName = "plug_name";
    public const string PropToolPluginPluginVersion = "plug_ver";
    public const string PropToolPluginPluginSource = "plug_src";
    public const string PropSpecFlowVersion = "sf_ver";
    public const string PropMessageType = "msg_type";
    public const string PropLicenseGracePeriod = "lic_grace";
    public const string PropLimitType = "lic_limit";
    public const string PropIntegration = "integr";
    public const string PropCommand = "comm";
    public const string PropAuthenticationMode = "auth_mode";
    public const string PropAuthenticationType = "auth_type";
    public const string PropTestFrameworkIdentifier = "testfw_id";
    public const string PropMatcherName = "matcher";
    public const string PropTestResultFileFormat = "tr_form";
    public const string PropValue = "ev_val";
    public const string PropCause = "ev_cause";
    public const string PropSource = "ev_src";

    // ReSharper disable once UnusedMember.Global
    public const string MetricSourceFileCount = "src_f_c";
    /// <summary>
    /// Metric keys go into the numeric metrics dictionaries, either passed straight to TrackEvent
    /// or collected in TelemetryContext.OperationMetrics and copied onto operation telemetry later.
    /// </summary>
    public const string MetricAnalyzedLocalTestCaseCount = "loc_tc_c";
    public const string MetricProcessedLocalTestCaseCount = "proc_tc_c";
    public const string MetricSynchronizedLocalTestCaseCount = "sync_tc_c";
    public const string MetricFailedLocalTestCaseCount = "fail_tc_c";
    public const string MetricProcessedLocalTestCount = "proc_test_c";
    public const string MetricLoadedTestResultCount = "tr_c";
    public const string MetricTimePerProcessedLocalTest = "t_per_proc_tc";
    public const string MetricTimePerSynchronizedLocalTest = "t_per_sync_tc";
    public const string MetricWarningCount = "warn_c";
    public const string MetricFeatureSyncLinks = "link_c";
    public const string MetricFeatureSyncFieldUpdates = "field_c";
    public const string MetricFeatureSpecFlowCodeBehindCount = "sf_file_c";
    public const string MetricReleaseDaysAgo = "rel_days_ago";
    public const string MetricLicenseDaysExpired = "lic_days_exp";
    public const string MetricLimitLocalTestCaseCount = "lic_lim_tc_c";
    public const string MetricFeatureMergeTestResultsCount = "pubtr_merge_tr_f_c";
    public const string MetricLicenseUsedLocalTestCaseCount = "lic_tc_c";
    #endregion

    #region Events
    /// <summary>
    /// Event names stay private; callers reach them only through the Track methods, and
    /// IsLicenseUsageEvent reveals which three count as license usage.
    /// </summary>
    private const string EventLicenseUsage = "lic_use";
    private const string EventLicenseConnect = "lic_conn";
    private const string EventLicenseCommand = "lic_comm";
    private const string EventFeatureUse = "feat_use";
    private const string EventNotSupportedFeature = "feat_notsupp";
    private const string EventOutdatedReleaseUsage = "rel_outdated";
    private const string EventLicenseExpired = "lic_exp";
    private const string EventLicenseLimit = "lic_lim";
    private const string EventDecreaseTestResultBatchSize = "pubtr_decr_batch";
    #endregion

    #region Features
    /// <summary>
    /// Feature names are sent as the PropFeatureName value of the feat_use event;
    /// FeatureCustomizationPrefix is concatenated with a customization name, giving "cust_"
    /// followed by that name.
    /// </summary>
    public const string FeatureSpecFlowFeatureFileGeneration = "sf_ff_gen";
    public const string FeatureCustomizationPrefix = "cust_";
    public const string FeatureToolHierarchicalConfig = "tool_hier_conf";
    public const string FeatureToolConfigOverride = "tool_conf_over";
    public const string FeatureToolPlugin = "tool_plug";
    public const string FeatureToolFilter = "tool_filter";
    public const string FeatureToolLogFile = "tool_log_f";
    public const string FeatureLocalTagScope = "loc_tag_scope";
    public const string FeatureLocalSourceFileScope = "loc_src_f_scope";
    public const string FeatureRemoteScopeSuite = "rem_scope_suite";
    public const string FeatureRemoteAzureSettings = "rem_azure_set";
    public const string FeatureSyncAutomation = "sync_autom";
    public const string FeatureSyncState = "sync_state";
    public const string FeatureSyncArea = "sync_area";
    public const string FeatureSyncIteration = "sync_iter";
    public const string FeatureSyncLinks = "sync_links";
    public const string FeatureSyncAttachments = "sync_attach";
    public const string FeatureSyncFieldUpdates = "sync_field_upd";
    public const string FeatureJiraTcm = "jira_tcm";
    public const string FeatureJiraZephyrScale = "jira_zepsc";
    public const string FeatureJiraZephyrSquad = "jira_zepsq";
    public const string FeatureJiraXray = "jira_xray";
    public const string FeatureCommandPublishTestResults = "comm_pubtr";
    public const string FeatureCommandReLink = "comm_pubtr";
    public const string FeatureCommandPull = "pull";
    public const string FeaturePullCreate = "pull_create";
    public const string FeaturePublishTestResultsMergeTestResultFiles = "pubtr_merge_tr_f";
    public const string FeaturePublishTestResultsCustomTestConfiguration = "pubtr_cust_conf";
    public const string FeaturePublishTestResultsCustomSuite = "pubtr_cust_suite";
    #endregion

    #region Limits
    /// <summary>
    /// Limit types are sent as the PropLimitType value of the lic_lim event.
    /// </summary>
    public const string LicenseLimitLocalTestCase = "lic_lim_tc";
    public const string LicenseLimitIntegration = "lic_lim_integr";
    #endregion

    #region AuthenticationModes
    /// <summary>
    /// Mode values are stored through TrackAuthenticationMode, and the type values below through
    /// TrackAuthenticationType, then emitted on operation telemetry.
    /// </summary>
    public const string AuthenticationModeConsoleInteractive = "interact_cons";
    public const string AuthenticationModeConsolePassword = "interact_cons_pw";
    public const string AuthenticationModeConfig = "conf";
    public const string AuthenticationModeUserConfig = "conf_user";
    public const string AuthenticationModeEnvironment = "env";

    public const string AuthenticationTypePAT = "pat";
    public const string AuthenticationTypeUserNamePassword = "up";
    public const string AuthenticationTypeUserNtlm = "ntlm";
    #endregion

    #region RemoteScopes
    /// <summary>
    /// TrackFeatureUsage sets this as the remote scope when a remote test suite is configured;
    /// otherwise the scope is null and the property is left out.
    /// </summary>
    public const string RemoteScopeSuite = "suite";
    #endregion

    /// <summary>
    /// Uses exact string equality against three event names, so a null or differently cased name
    /// returns false.
    /// </summary>
    public static bool IsLicenseUsageEvent(string eventName)
    {
        return eventName == EventLicenseUsage
               || eventName == EventLicenseConnect
               || eventName == EventLicenseCommand;
    }

    /// <summary>
    /// Stores the action and its string form as Command before starting the operation, because
    /// SetCommand and the branches in TrackFeatureUsage read them later; the operation is named
    /// after that same command string.
    /// </summary>
    public static ITelemetryOperation StartSyncAction(this ITelemetryService telemetryService, SyncAction syncAction)
    {
        TelemetryContext.SyncAction = syncAction;
#pragma warning disable CS0618 // Type or member is obsolete
        TelemetryContext.Command = syncAction.ToString();
#pragma warning restore CS0618 // Type or member is obsolete
        return telemetryService.StartOperation(TelemetryContext.Command, null);
    }

    /// <summary>
    /// Cloud role, role instance and user id go on every telemetry item, while the OS, .NET and
    /// environment details go only on OperationTelemetry. The Docker flag is absent when false, and
    /// the build server is absent when null.
    /// </summary>
    internal static void SetDefaultProperties(ITelemetry telemetry)
    {
        telemetry.Context.Cloud.RoleName = AppEnvironment.ProductId;
        telemetry.Context.Cloud.RoleInstance = AppEnvironment.ExecutionMode.ToString();
        telemetry.Context.User.Id = AppEnvironment.ClientId;
        if (telemetry is OperationTelemetry operationTelemetry)
        {
            telemetry.Context.Device.OperatingSystem = AppEnvironment.OsDescription;
            operationTelemetry.Properties[PropDotNet] = AppEnvironment.DotNetFrameworkDescription;
            operationTelemetry.Properties[PropDotNetRuntime] = AppEnvironment.DotNetRuntimeIdentifier;
            SetBoolFlag(operationTelemetry.Properties, PropRunningInDockerContainer, AppEnvironment.IsRunningInDockerContainer);
            TelemetryServiceEvents.SetValue(operationTelemetry.Properties, PropBuildServer, AppEnvironment.BuildServer);
        }
    }

    /// <summary>
    /// Reads TelemetryContext fresh on each call, so the result reflects whatever has been stored
    /// by then. The support code lands both in User.AccountId and, for any item that supports
    /// properties, as a custom property.
    /// </summary>
    internal static void SetDynamicProperties(ITelemetry telemetry)
    {
        telemetry.Context.User.AccountId = TelemetryContext.LicenseSupportCode;
        if (telemetry is ISupportProperties telemetryWithPropertiesSupport)
        {
            TelemetryServiceEvents.SetValue(telemetryWithPropertiesSupport.Properties, PropLicenseSupportCode, TelemetryContext.LicenseSupportCode);
        }
        telemetry.Context.User.AuthenticatedUserId = TelemetryContext.LicenseId;

        // Only operation telemetry gets the full set of flags, context values and metrics; plain
        // events receive just the user and support-code details above.
        if (telemetry is OperationTelemetry operationTelemetry)
        {
            SetLicenseType(operationTelemetry.Properties);
            SetBoolFlag(operationTelemetry.Properties, PropDryRun, TelemetryContext.DryRun);
            SetBoolFlag(operationTelemetry.Properties, PropDisableStats, TelemetryContext.DisableStats);
            SetBoolFlag(operationTelemetry.Properties, PropDisableLocalChanges, TelemetryContext.DisableLocalChanges);
            SetBoolFlag(operationTelemetry.Properties, PropEvaluationMode, TelemetryContext.EvaluationMode);
            SetBoolFlag(operationTelemetry.Properties, PropVerbose, TelemetryContext.IsVerbose);
            SetProjectType(operationTelemetry.Properties);
            SetSourceFileType(operationTelemetry.Properties);
            TelemetryServiceEvents.SetValue(operationTelemetry.Properties, PropRemoteServer, TelemetryContext.RemoteServer);
            TelemetryServiceEvents.SetValue(operationTelemetry.Properties, PropRemoteServerApiVersion, TelemetryContext.RemoteServerApiVersion);
            TelemetryServiceEvents.SetValue(operationTelemetry.Properties, PropAuthenticationMode, TelemetryContext.AuthenticationMode);
            TelemetryServiceEvents.SetValue(operationTelemetry.Properties, PropAuthenticationType, TelemetryContext.AuthenticationType);
            TelemetryServiceEvents.SetValue(operationTelemetry.Properties, PropRemoteScope, TelemetryContext.RemoteScope);
            TelemetryServiceEvents.SetValue(operationTelemetry.Properties, PropTestFrameworkIdentifier, TelemetryContext.TestFrameworkIdentifier);
            TelemetryServiceEvents.SetValue(operationTelemetry.Properties, PropMatcherName, TelemetryContext.MatcherName);
            TelemetryServiceEvents.SetValue(operationTelemetry.Properties, PropTestResultFileFormat, TelemetryContext.TestResultFileFormat);

            // Copies the metrics gathered by TrackSourceFiles, TrackPublishDetails and
            // TrackCommandSummary; indexer assignment overwrites any metric already present under
            // the same key instead of throwing.
            foreach (var metric in TelemetryContext.OperationMetrics)
            {
                operationTelemetry.Metrics[metric.Key] = metric.Value;
            }
        }
    }

    /// <summary>
    /// The license type is always stored. The support code and id are stored only for User or
    /// higher, comparing by enum order, so lower tiers leave them unset and HashUserInfo later
    /// seeds with an empty string. The event carries the license type, command and disable-stats
    /// flag.
    /// </summary>
    public static void TrackLicenseUsage(this ITelemetryService telemetryService, LicenseInfo licenseInfo)
    {
        TelemetryContext.LicenseType = licenseInfo.LicenseType;
        if (licenseInfo.LicenseType >= LicenseType.User)
        {
            TelemetryContext.LicenseSupportCode = licenseInfo.SupportCode;
            TelemetryContext.LicenseId = licenseInfo.Id.ToString("D");
        }
        var properties = SetLicenseType();
        SetCommand(properties);
        SetBoolFlag(properties, PropDisableStats, TelemetryContext.DisableStats);
        telemetryService.TrackEvent(EventLicenseUsage, properties);
    }

    /// <summary>
    /// Remote server details are stored for every license type, so later operation telemetry
    /// includes them, but the connect event is sent only for User or higher. The check reads the
    /// LicenseType that TrackLicenseUsage stored.
    /// </summary>
    public static void TrackLicenseConnect(this ITelemetryService telemetryService, IRemoteConnection remoteConnection)
    {
        TelemetryContext.RemoteServer = remoteConnection.RemoteServer;
        TelemetryContext.RemoteServerApiVersion = remoteConnection.RemoteServerApiVersion;

        if (TelemetryContext.LicenseType < LicenseType.User)
        {
            return;
        }

        // The diagnostic log gets the plain names, while the tracked event gets only the hashed
        // forms computed next.
        telemetryService.LogDiag("Connected by: " + remoteConnection.ConnectedUser + ", Requested by: " + AppEnvironment.RequestBy);
        var connectedBy = HashUserInfo(remoteConnection.ConnectedUser);
        var requestedBy = HashUserInfo(AppEnvironment.RequestBy);
        var properties = SetLicenseType();
        SetCommand(properties);
        TelemetryServiceEvents.SetValue(properties, PropLicenseConnectedBy, connectedBy);
        TelemetryServiceEvents.SetValue(properties, PropLicenseRequestedBy, requestedBy);
        telemetryService.TrackEvent(EventLicenseConnect, properties);
    }

    /// <summary>
    /// Sends the license type and command, with the aggregator's processed scenario count as the
    /// single metric.
    /// </summary>
    public static void TrackLicenseCommand(this ITelemetryService telemetryService, SummaryAggregator summaryAggregator)
    {
        var properties = SetLicenseType();
        SetCommand(properties);
        telemetryService.TrackEvent(EventLicenseCommand, properties,
            new Dictionary<string, double>()
            {
                {MetricLicenseUsedLocalTestCaseCount, summaryAggregator.ProcessedScenarios}
            });
    }

    /// <summary>
    /// First stores the tool flags in the context for later operation telemetry, then sends one
    /// feat_use event for each detected feature. IsVerbose is true for any output level above
    /// Minimal.
    /// </summary>
    public static void TrackFeatureUsage(this ITelemetryService telemetryService, SyncSettings settings)
    {
        TelemetryContext.DisableStats = settings.Configuration.ToolSettings.DisableStats;
        TelemetryContext.DryRun = settings.Configuration.ToolSettings.DryRun;
        TelemetryContext.IsVerbose = settings.Configuration.ToolSettings.OutputLevel > BelroDorOutputLevel.Minimal;
        TelemetryContext.DisableLocalChanges = settings.Configuration.Synchronization.DisableLocalChanges;
        TelemetryContext.RemoteScope = settings.Configuration.Remote.TestSuite != null ? RemoteScopeSuite : null;

        // Whitespace-only filters count as unset. One combined event is sent when either filter is
        // used, with a true flag only for the filters that are set.
        var filteredLocalTestCase = !string.IsNullOrWhiteSpace(settings.Configuration.ToolSettings.TagFilter);
        var filteredSourceFile = !string.IsNullOrWhiteSpace(settings.Configuration.ToolSettings.SourceFileFilter);
        if (filteredLocalTestCase || filteredSourceFile)
        {
            var properties = new Dictionary<string, string>();
            SetBoolFlag(properties, PropToolFilterLocalTestCase, filteredLocalTestCase);
            SetBoolFlag(properties, PropToolFilterSourceFile, filteredSourceFile);
            TrackFeatureUseInternal(telemetryService, FeatureToolFilter, properties);
        }

        // Sends one event for each configured plugin, carrying only the assembly file name,
        // because Path.GetFileName drops the directory, and the fixed source "assembly".
        foreach (var plugin in settings.Configuration.ToolSettings.Plugins)
        {
            var properties = new Dictionary<string, string>();
            SetValue(properties, PropToolPluginPluginName, Path.GetFileName(plugin.AssemblyPath));
            SetValue(properties, PropToolPluginPluginSource, "assembly");
            TrackFeatureUseInternal(telemetryService, FeatureToolPlugin, properties);
        }

        TrackFeatureUseIfTrue((settings.Configuration.LoadingOptions.HasFlag(BelroDorConfigurationLoadingOptions.OverridingAppSettingsConfig)), FeatureToolConfigOverride);
        TrackFeatureUseIfTrue((settings.Configuration.LoadingOptions.HasFlag(BelroDorConfigurationLoadingOptions.ExecutableDirectory)), FeatureToolHierarchicalConfig);
        TrackFeatureUseIfTrue(!string.IsNullOrEmpty(settings.Configuration.ToolSettings.LogFile), FeatureToolLogFile);
        TrackFeatureUseIfSet(settings.Configuration.Local.Tags, FeatureLocalTagScope);
        TrackFeatureUseIfTrue(settings.Configuration.Local.SourceFiles?.Any() == true, FeatureLocalSourceFileScope);
        TrackFeatureUseIfTrue((settings.Configuration.Remote.TestSuite != null), FeatureRemoteScopeSuite);
        TrackFeatureUseIfTrue(settings.Configuration.ToolSettings.IsAdoCustomized, FeatureRemoteAzureSettings);

        // Sync features are checked only for Default and Pull, and publish features only for
        // PublishTestResults. Other actions get just the common checks above and the Jira checks
        // below.
        if (TelemetryContext.SyncAction == SyncAction.Default
            || TelemetryContext.SyncAction == SyncAction.Pull)
        {
            TrackFeatureUseIfTrue(settings.Configuration.Synchronization.Automation.Enabled, FeatureSyncAutomation);
            TrackFeatureUseIfSet(settings.Configuration.Synchronization.State.SetValueOnChangeTo, FeatureSyncState);
            TrackFeatureUseIfTrue(settings.Configuration.Synchronization.AreaPath.Mode != AreaPathMode.None, FeatureSyncArea);
            TrackFeatureUseIfTrue(settings.Configuration.Synchronization.IterationPath.Mode != IterationPathMode.None, FeatureSyncIteration);
            TrackFeatureUseIfTrue(settings.Configuration.Synchronization.Attachments.Enabled, FeatureSyncAttachments);
            // The link count metric is sent only when at least one link exists, because the event
            // as a whole is skipped when Links is empty.
            TrackFeatureUseIfTrue(settings.Configuration.Synchronization.Links.Any(), FeatureSyncLinks,
                null,
                new Dictionary<string, double>()
                {
                    { MetricFeatureSyncLinks, settings.Configuration.Synchronization.Links.Count },
                });

            TrackCustomizations<SyncCustomizationConfiguration>();
        }
        else if (TelemetryContext.SyncAction == SyncAction.PublishTestResults)
        {
            TrackFeatureUseIfTrue((settings.Configuration.PublishTestResults.TestSuite != null), FeaturePublishTestResultsCustomSuite);
            TrackCustomizations<PublishTestResultsCustomizationConfiguration>();
        }

        // Local function that keeps only enabled customizations of the given configuration type
        // and sends one event for each, named by the prefix plus the customization name.
        void TrackCustomizations<TCustomization>() where TCustomization : CustomizationConfiguration
        {
            foreach (var customization in settings.Configuration.Customizations.AllEnabledCustomizations.OfType<TCustomization>())
            {
                TrackFeatureUseInternal(telemetryService, FeatureCustomizationPrefix + customization.GetCustomizationName());
            }
        }

        // The Jira checks run for any sync action whenever the product is Jira.
        if (settings.Product == BelroDorProduct.Jira)
        {
            TrackFeatureUseIfTrue(settings.Configuration.Jira.TcmSolution == JiraTcmSolution.Xray, FeatureJiraTcm);
            TrackFeatureUseIfTrue(settings.Configuration.Jira.TcmSolution == JiraTcmSolution.ZephyrScale, FeatureJiraZephyrScale);
        }

        // Null and null-or-whitespace strings are treated as unset; any other object, including an
        // empty collection, counts as set and triggers the event.
        void TrackFeatureUseIfSet(object setting, string featureName,
            IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            if (setting is null || setting is string s && string.IsNullOrWhiteSpace(s))
            {
                return;
            }
            TrackFeatureUseInternal(telemetryService, featureName, properties, metrics);
        }

        // Sends the feature event only when the condition is true; the optional properties and
        // metrics pass through unchanged.
        void TrackFeatureUseIfTrue(bool setting, string featureName,
            IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            if (setting)
            {
                TrackFeatureUseInternal(telemetryService, featureName, properties, metrics);
            }
        }
    }

    /// <summary>
    /// Sends a bare feat_use event for any caller-supplied feature name, with no extra properties
    /// or metrics.
    /// </summary>
    public static void TrackFeatureUsage(this ITelemetryService telemetryService, string featureName)
    {
        TrackFeatureUseInternal(telemetryService, featureName);
    }

    /// <summary>
    /// SetValue returns the dictionary it was given, which lets it be built inline; a null version
    /// leaves the property out, but the file count is always sent.
    /// </summary>
    public static void TrackFeatureSpecFlowFeatureFileGeneration(this ITelemetryService telemetryService, string specFlowVersion, int fileCount)
    {
        TrackFeatureUseInternal(telemetryService, FeatureSpecFlowFeatureFileGeneration,
            SetValue(new Dictionary<string, string>(), PropSpecFlowVersion, specFlowVersion),
            new Dictionary<string, double>()
            {
                {MetricFeatureSpecFlowCodeBehindCount, fileCount}
            });

    }

    /// <summary>
    /// Records that test result files were merged, with the file count as the metric.
    /// </summary>
    public static void TrackMultipleTestResults(this ITelemetryService telemetryService, int fileCount)
    {
        TrackFeatureUseInternal(telemetryService, FeaturePublishTestResultsMergeTestResultFiles, null,
            new Dictionary<string, double>()
            {
                { MetricFeatureMergeTestResultsCount, fileCount },
            });
    }

    /// <summary>
    /// The feature name is sent as a property of the not-supported event and is left out if null.
    /// </summary>
    public static void TrackNotSupportedFeature(this ITelemetryService telemetryService, string featureName)
    {
        telemetryService.TrackEvent(EventNotSupportedFeature,
            SetValue(new Dictionary<string, string>(), PropFeatureName, featureName));
    }

    /// <summary>
    /// The message type is left out when null; the release age in days is always sent as a metric.
    /// </summary>
    public static void TrackOutdatedReleaseUsage(this ITelemetryService telemetryService, int releaseDaysAgo, string messageType)
    {
        telemetryService.TrackEvent(EventOutdatedReleaseUsage,
            SetValue(new Dictionary<string, string>(), PropMessageType, messageType),
            new Dictionary<string, double>()
            {
                {MetricReleaseDaysAgo, releaseDaysAgo}
            });
    }

    /// <summary>
    /// The grace-period flag appears only when true; the number of expired days is always sent as a
    /// metric.
    /// </summary>
    public static void TrackLicenseExpired(this ITelemetryService telemetryService, int daysExpired, bool gracePeriod)
    {
        var properties = SetLicenseType();
        SetBoolFlag(properties, PropLicenseGracePeriod, gracePeriod);
        telemetryService.TrackEvent(EventLicenseExpired, properties,
            new Dictionary<string, double>()
            {
                {MetricLicenseDaysExpired, daysExpired}
            });
    }

    /// <summary>
    /// The evaluation mode flag comes from the shared context and appears only when true; the local
    /// test case count is sent as the metric.
    /// </summary>
    public static void TrackLocalTestCaseLimitHit(this ITelemetryService telemetryService, int localTestCaseCount)
    {
        TrackLicenseLimit(telemetryService, LicenseLimitLocalTestCase,
            SetBoolFlag(new Dictionary<string, string>(), PropEvaluationMode, TelemetryContext.EvaluationMode),
        new Dictionary<string, double>()
        {
            {MetricLimitLocalTestCaseCount, localTestCaseCount}
        });
    }

    /// <summary>
    /// Carries the integration name and the current command alongside the limit type that
    /// TrackLicenseLimit adds.
    /// </summary>
    public static void TrackIntegrationLimit(this ITelemetryService telemetryService, string integration)
    {
        var properties = new Dictionary<string, string>();
        SetValue(properties, PropIntegration, integration);
        SetCommand(properties);
        TrackLicenseLimit(telemetryService, LicenseLimitIntegration, properties);
    }

    /// <summary>
    /// The limit type reuses the customization feature-name form, so a limit and a feature use for
    /// the same customization share the same string.
    /// </summary>
    public static void TrackCustomizationLimit(this ITelemetryService telemetryService, CustomizationConfiguration configuration)
    {
        TrackLicenseLimit(telemetryService, FeatureCustomizationPrefix + configuration.GetCustomizationName());
    }

    /// <summary>
    /// A caller's dictionary is modified in place. License type and limit type are added to it,
    /// overwriting any values already under those keys.
    /// </summary>
    public static void TrackLicenseLimit(this ITelemetryService telemetryService, string limitType,
        IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
    {
        if (properties == null)
        {
            properties = new Dictionary<string, string>();
        }
        SetLicenseType(properties);
        SetValue(properties, PropLimitType, limitType);
        telemetryService.TrackEvent(EventLicenseLimit, properties, metrics);
    }

    /// <summary>
    /// Sends nothing; the project type, source file type and count are held in the context until
    /// SetDynamicProperties copies them onto operation telemetry.
    /// </summary>
    public static void TrackSourceFiles(this ITelemetryService telemetryService, int sourceFileCount, string projectType, string fileType)
    {
        TelemetryContext.ProjectType = projectType;
        TelemetryContext.SourceFileType = fileType;

        TelemetryContext.OperationMetrics[MetricSourceFileCount] = sourceFileCount;
    }

    /// <summary>
    /// Only stores the values; they reach telemetry when operation telemetry is later populated.
    /// </summary>
    public static void TrackPublishDetails(this ITelemetryService telemetryService, string testFrameworkIdentifier, string matcherName, string testResultFileFormat, int testResultCount)
    {
        TelemetryContext.TestFrameworkIdentifier = testFrameworkIdentifier;
        TelemetryContext.MatcherName = matcherName;
        TelemetryContext.TestResultFileFormat = testResultFileFormat;

        TelemetryContext.OperationMetrics[MetricLoadedTestResultCount] = testResultCount;
    }

    /// <summary>
    /// Fills the operation metrics from the aggregator. The per-test times divide total seconds by
    /// the count, and the zero checks avoid dividing by zero: 120 seconds over 40 processed cases
    /// gives 3.0.
    /// </summary>
    public static void TrackCommandSummary(this ITelemetryService telemetryService, SummaryAggregator summaryAggregator)
    {
        TelemetryContext.OperationMetrics[MetricAnalyzedLocalTestCaseCount] = summaryAggregator.ProcessedScenarios;
        TelemetryContext.OperationMetrics[MetricProcessedLocalTestCaseCount] = summaryAggregator.ProcessedLocalTestCases;
        TelemetryContext.OperationMetrics[MetricSynchronizedLocalTestCaseCount] = summaryAggregator.SynchronizedLocalTestCases;
        TelemetryContext.OperationMetrics[MetricFailedLocalTestCaseCount] = summaryAggregator.FailedScenarios;
        TelemetryContext.OperationMetrics[MetricProcessedLocalTestCount] = summaryAggregator.SuccessfulScenarios;
        if (summaryAggregator.ProcessedLocalTestCases > 0)
        {
            TelemetryContext.OperationMetrics[MetricTimePerProcessedLocalTest] = summaryAggregator.TotalDuration.TotalSeconds / summaryAggregator.ProcessedLocalTestCases;
        }

        if (summaryAggregator.SynchronizedLocalTestCases > 0)
        {
            TelemetryContext.OperationMetrics[MetricTimePerSynchronizedLocalTest] = summaryAggregator.TotalDuration.TotalSeconds / summaryAggregator.SynchronizedLocalTestCases;
        }

        TelemetryContext.OperationMetrics[MetricWarningCount] = summaryAggregator.WarningCount;

        // Stores the total duration in the context alongside the metrics.
        TelemetryContext.OperationDuration = summaryAggregator.TotalDuration;
    }

    /// <summary>
    /// Only stored; emitted later as a property of operation telemetry.
    /// </summary>
    public static void TrackAuthenticationMode(this ITelemetryService telemetryService, string authenticationMode)
    {
        TelemetryContext.AuthenticationMode = authenticationMode;
    }

    /// <summary>
    /// Only stored; emitted later as a property of operation telemetry.
    /// </summary>
    public static void TrackAuthenticationType(this ITelemetryService telemetryService, string authenticationType)
    {
        TelemetryContext.AuthenticationType = authenticationType;
    }

    /// <summary>
    /// The cause has the form "TypeName: message", and the batch size is sent as a string under
    /// ev_val. The exception is dereferenced, so it must not be null.
    /// </summary>
    public static void TrackDecreaseTestResultBatchSize(this ITelemetryService telemetryService, string operation, int batchSize, Exception exception)
    {
        var properties = SetValue(new Dictionary<string, string>(), PropCause, $"{exception.GetType().Name}: {exception.Message}");
        SetValue(properties, PropSource, operation);
        SetValue(properties, PropValue, batchSize.ToString());
        telemetryService.TrackEvent(EventDecreaseTestResultBatchSize, properties);
    }

    /// <summary>
    /// Aggregate exceptions are flattened only to decide whether the error is fatal; the exception
    /// passed on to TrackException is the one received.
    /// </summary>
    public static void TrackUnhandledError(this ITelemetryService telemetryService, Exception exception)
    {
        var exceptionToTrack = exception.FlattenAggregateException();
        bool isFatal = !exceptionToTrack.IsNormalError();
        telemetryService.TrackException(exception, isFatal);
    }

    /// <summary>
    /// Creates a dictionary when none is given, then adds the feature name, overwriting any value
    /// already under that key.
    /// </summary>
    private static void TrackFeatureUseInternal(ITelemetryService telemetryService, string featureName, 
        IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
    {
        if (properties == null)
        {
            properties = new Dictionary<string, string>();
        }
        SetValue(properties, PropFeatureName, featureName);
        telemetryService.TrackEvent(EventFeatureUse, properties, metrics);
    }

    /// <summary>
    /// Like the other Set helpers, creates the dictionary when it is null and returns it so calls
    /// can be chained; a null project type is left out.
    /// </summary>
    internal static IDictionary<string, string> SetProjectType(IDictionary<string, string> properties = null)
    {
        if (properties == null)
        {
            properties = new Dictionary<string, string>();
        }
        TelemetryServiceEvents.SetValue(properties, PropProjectType, TelemetryContext.ProjectType);
        return properties;
    }

    /// <summary>
    /// A null source file type is left out of the properties.
    /// </summary>
    internal static IDictionary<string, string> SetSourceFileType(IDictionary<string, string> properties = null)
    {
        if (properties == null)
        {
            properties = new Dictionary<string, string>();
        }
        TelemetryServiceEvents.SetValue(properties, PropSourceFileType, TelemetryContext.SourceFileType);
        return properties;
    }

    /// <summary>
    /// The enum name is always written, because the license type itself is never null.
    /// </summary>
    internal static IDictionary<string, string> SetLicenseType(IDictionary<string, string> properties = null)
    {
        if (properties == null)
        {
            properties = new Dictionary<string, string>();
        }
        TelemetryServiceEvents.SetValue(properties, PropLicenseType, TelemetryContext.LicenseType.ToString());
        return properties;
    }

    /// <summary>
    /// The command is left out when StartSyncAction has not stored one.
    /// </summary>
    internal static IDictionary<string, string> SetCommand(IDictionary<string, string> properties = null)
    {
        if (properties == null)
        {
            properties = new Dictionary<string, string>();
        }
#pragma warning disable CS0618 // Type or member is obsolete
        TelemetryServiceEvents.SetValue(properties, PropCommand, TelemetryContext.Command);
#pragma warning restore CS0618 // Type or member is obsolete
        return properties;
    }

    /// <summary>
    /// Null input gives null output, which SetValue then leaves out. The user value is hashed
    /// together with the support code as a seed, so the same user yields different hashes under
    /// different support codes. In dev mode the plain value is appended in parentheses.
    /// </summary>
    private static string HashUserInfo(string userInfo)
    {
        if (userInfo == null)
        {
            return null;
        }

        var seed = TelemetryContext.LicenseSupportCode ?? "";
        var hash = StringHashProvider.ComputeHashShort(userInfo + seed, true);
        if (TelemetryService.IsDevMode)
        {
            hash += "(" + userInfo + ")";
        }
        return hash;
    }

    /// <summary>
    /// A false value adds nothing rather than "false", so a missing key means false; a value
    /// already present is not removed.
    /// </summary>
    internal static IDictionary<string, string> SetBoolFlag(IDictionary<string, string> properties, string name, bool value)
    {
        if (value)
        {
            properties[name] = "true";
        }
        return properties;
    }

    /// <summary>
    /// Null values are skipped, so any earlier value under that key stays; all other values are
    /// stored through ToString.
    /// </summary>
    internal static IDictionary<string, string> SetValue(IDictionary<string, string> properties, string name, object value)
    {
        if (value != null)
        {
            properties[name] = value.ToString();
        }
        return properties;
    }
}

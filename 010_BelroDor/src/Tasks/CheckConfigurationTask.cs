/*
 * Validates the loaded configuration for the selected product and command, then resolves it into
 * the shared Settings object. Perform drives the sequence. It skips when there is no configuration
 * and rejects an invalid product. Next it runs the general configuration check and applies the
 * Jira-only and publish-test-results-only checks. ResolveConfiguration then derives base folder,
 * license, filters, remote connection, field updaters and link specifications. Remote credentials
 * are filled from matching known-remote entries before the server URL, project name and
 * authentication are derived. A normal error in any of these steps becomes a ConfigurationError
 * result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelroDor.Configuration;
using static BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Expressions;
using BelroDor.Integration;
using BelroDor.Integration.Authentication;
using BelroDor.Integration.FieldUpdaters;
using BelroDor.IO;
using BelroDor.Licensing;
using BelroDor.Shared;
using BelroDor.Shared.IntegrationModels;
using BelroDor.Services;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;
using CustomizationConfiguration = BelroDor.Configuration.CustomizationsConfiguration.CustomizationConfiguration;

namespace BelroDor.Tasks
{
    [BelroDorTask(TaskOrder.Configuration)]
    public class CheckConfigurationTask : BelroDorTaskBase, ICheckConfigurationTask
    {
        /// <summary>
        /// One parser instance per task; it turns field-update configuration into updaters for
        /// ResolveConfiguration, the state, area, iteration and field-default helpers, and each
        /// requirement synchronization.
        /// </summary>
        private readonly FieldUpdateConfigurationParser FieldUpdateConfigurationParser = new FieldUpdateConfigurationParser();
        private readonly AuthenticationServices AuthenticationServices = new AuthenticationServices();
        private readonly IValuePlaceholderResolver ValuePlaceholderResolver = new ValuePlaceholderResolver();

        /// <summary>
        /// Settings is written by ResolveConfiguration and its helpers, while Configuration is read
        /// and also modified in place: Remote fields by ResolveRemoteConfiguration, format flags by
        /// CheckJiraConfiguration, and suite test plans by CheckPublishTestResultsConfiguration.
        /// </summary>
        protected readonly BelroDorSettings Settings;
        protected readonly BelroDorConfiguration Configuration;

        /// <summary>
        /// Returns Skipped for a null configuration, ConfigurationError when a normal error is
        /// raised while checking or resolving, and Completed otherwise; errors for which
        /// IsNormalError is false escape the catch filter and propagate to the caller.
        /// </summary>
        public override TaskResult Perform(CommandContext context)
        {
            // With no configuration nothing is resolved, so the DisableStats value checked here is
            // whatever Settings already held, not a value from a configuration file.
            if (Configuration.NullConfiguration)
            {
                if (Settings.DisableStats)
                {
                    TelemetryService.Instance.DisableStats();
                }

                return TaskResult.Skipped;
            }

            // Order inside this block matters: the Jira check forces format options on
            // Configuration before ResolveConfiguration copies them into Settings, and
            // InitializeServices runs last so overrides see fully resolved settings.
            try
            {
                // Enum.IsDefined rejects numeric values cast into the enum that have no named
                // member; Unspecified is a defined member, so it needs its own test.
                if (!Enum.IsDefined(typeof(BelroDorProduct), Settings.Product) || Settings.Product == BelroDorProduct.Unspecified)
                {
                    throw new BelroDorException(ErrorCode.Args_SyncProductInvalid, "Invalid BelroDor product!");
                }

                context.Tracer.LogVerbose("Configuration file(s) processed: ");
                foreach (var configFile in Configuration.SourceFiles)
                {
                    context.Tracer.LogVerbose("  " + configFile);
                }
                // The lambda defers building the full configuration string, so the cost is only
                // paid when the tracer actually emits diagnostic output.
                context.Tracer.LogDiag("Config", () => ConfigUtils.GetConfigurationString(Configuration, true));

                // The general configuration check receives file-system actions built on the
                // context's file system, which keeps file access going through the same
                // abstraction as the rest of the task.
                Configuration.CheckConfiguration(new BelroDorFileSystemActions(context.FileSystem));
                
                // Jira runs reject unsupported features before anything is resolved, so a rejected
                // setting stops the task without touching Settings.
                if (Settings.Product == BelroDorProduct.Jira)
                {
                    CheckJiraConfiguration(context);
                }
                
                // CanSkipContainersOnFilter is switched on only for the publish-test-results
                // action; other actions leave it at its previous value.
                if (context.SyncAction == SyncAction.PublishTestResults)
                {
                    CheckPublishTestResultsConfiguration();
                    Settings.CanSkipContainersOnFilter = true;
                }

                // ResolveConfiguration can also throw configuration errors, such as a missing base
                // folder, an invalid project URL or an invalid pull setup, and those are caught
                // below like the checks above.
                ResolveConfiguration(context);
                InitializeServices(context);
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                // The start message is traced only on failure, so a successful check produces no
                // task start/done lines from this method.
                context.Tracer.TraceTaskStartMessage(this, "Verifying configuration...", TraceHighlight.TaskStart);
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.ConfigurationError;
            }

            // Checked again after resolution because ResolveConfiguration copies
            // ToolSettings.DisableStats into Settings, so the configuration file's value is
            // honored before feature usage is tracked.
            if (Settings.DisableStats)
            {
                TelemetryService.Instance.DisableStats();
            }
            
            TelemetryServiceEvents.TrackFeatureUsage(TelemetryService.Instance, Settings);

            return TaskResult.Completed;
        }

        /// <summary>
        /// Only the AzureDevOps product is checked here; for other products this method does
        /// nothing. It may fill in missing test plans on multi-suite entries as a side effect.
        /// </summary>
        private void CheckPublishTestResultsConfiguration()
        {
            if (Settings.Product == BelroDorProduct.AzureDevOps)
            {
                // A target is required unless one of four sources names it or the configuration
                // has exactly one hierarchy; for example zero or two hierarchies with no suite and
                // no publish hierarchies throws, while exactly one passes.
                if (Configuration.Remote.Scope.TestSuite == null &&
                    Configuration.PublishTestResults.TestSuite == null &&
                    !Configuration.Customizations.MultiSuitePublishTestResults.Enabled &&
                    !Configuration.PublishTestResults.Hierarchies.Any() &&
                     Configuration.Hierarchies.Count != 1)     // if there is only one hierarchy, it's ok not to specify scope
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.AdoMissingScopeForPublishTestResults,
                        "For publishing test results, a target Test Suite or Test Suite hierarchy must be specified either in 'publishTestResults/testSuite' or in 'publishTestResults/hierarchies' configuration. The target can also be specified using the '--testSuite' or the '--hierarchy' command line option.");
                }

                // Every suite must share the customization's test plan: a suite with its own
                // non-null plan that differs throws, including when the customization's plan is
                // null and the suite's is not.
                if (Configuration.Customizations.MultiSuitePublishTestResults.Enabled)
                {
                    foreach (var multiSuiteTestSuite in Configuration.Customizations.MultiSuitePublishTestResults.Suites)
                    {
                        if (multiSuiteTestSuite.TestPlan != null &&
                            multiSuiteTestSuite.TestPlan != Configuration.Customizations.MultiSuitePublishTestResults.TestPlan)
                        {
                            throw new BelroDorConfigurationException(
                                ConfigErrorCode.MultiSuiteDifferentTestPlans,
                                $"Unable to process Test Suite '{multiSuiteTestSuite}'. For the 'Multi-suite publish test results' customization, the individual suites must be in the same Test Plan.");
                        }

                        // Suites without a plan inherit the customization's plan, so later code
                        // can rely on each suite carrying one.
                        multiSuiteTestSuite.TestPlan ??= Configuration.Customizations.MultiSuitePublishTestResults.TestPlan;
                    }
                }

                // Each publish hierarchy name must match the Name of a configured hierarchy
                // exactly, using case-sensitive string comparison; an empty Hierarchies list makes
                // any listed name invalid.
                foreach (var hierarchy in Configuration.PublishTestResults.Hierarchies)
                {
                    if (Configuration.Hierarchies.All(h => h.Name != hierarchy))
                    {
                        throw new BelroDorConfigurationException(
                            ConfigErrorCode.PtrInvalidHierarchySpecified,
                            "Invalid hierarchy '" + hierarchy + "' specified for 'publishTestResults/hierarchies'. Please specify a hierarchy name of one of the hierarchies specified at the 'hierarchies' section of the configuration or use 'default' for the unnamed hierarchies.");
                    }
                }
            }
        }


        /// <summary>
        /// Rejects Jira configurations that use features this product path does not handle,
        /// tracking a not-supported telemetry event before each throw. Checks run in order, so only
        /// the first failing setting is reported. If all pass, it forces three format options.
        /// </summary>
        private void CheckJiraConfiguration(CommandContext context)
        {
            // Shared suffixes appended to the error messages below; the first is used for
            // solutions not yet available, the second for features not available with Jira.
            var extraNote1 = " Contact us at support@vendor.example for planned availability.";
            var extraNote2 = " Please contact support@vendor.example for further information.";

            // Xray and ZephyrSquad are rejected outright; the other two solutions are rejected
            // only in combination with a specific command or customization, and unknown values
            // fall through to the general checks.
            switch (Configuration.Jira.TcmSolution)
            {
                case JiraTcmSolution.Xray:
                    TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "jira_xray");
                    throw new BelroDorConfigurationException(ConfigErrorCode.FeatureNotYetAvailable, "The XRay integration is currently not supported." + extraNote1);
                case JiraTcmSolution.ZephyrSquad:
                    TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "jira_zepsq");
                    throw new BelroDorConfigurationException(ConfigErrorCode.FeatureNotYetAvailable, "The Zephyr Squad integration is currently not supported." + extraNote1);
                // With this solution the publish-test-results command is refused; every other
                // command continues to the shared checks.
                case JiraTcmSolution.JiraTcmCustomization:
                    if (context.SyncAction == SyncAction.PublishTestResults)
                    {
                        TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "comm_pubtr");
                        throw new BelroDorException(ErrorCode.FeatureNotAvailable, "The 'publish-test-results' command is currently not available for BelroDor for Jira with TcmSolution=JiraTcmCustomization." + extraNote2);
                    }
                    break;
                // With this solution only the Additional Steps customization is refused here.
                case JiraTcmSolution.ZephyrScale:
                    if (Configuration.Customizations.AdditionalSteps.Enabled)
                    {
                        TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "cust_" + Configuration.Customizations.AdditionalSteps.GetCustomizationName());
                        throw new BelroDorException(ErrorCode.FeatureNotAvailable, "Invalid configuration setting: 'customizations/additionalSteps'. The Additional Steps customization is currently not available for BelroDor for Jira with TcmSolution=ZephyrScale." + extraNote2);
                    }
                    break;
                default:
                    break;
            }

            // The re-link command is refused for every Jira TCM solution that reaches this point.
            if (context.SyncAction == SyncAction.ReLink)
            {
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "comm_pubtr");
                throw new BelroDorException(ErrorCode.FeatureNotAvailable, "The 're-link' command is currently not available for BelroDor for Jira." + extraNote2);
            }

            // Whitespace-only values count as unset, so only a real target state triggers the
            // error.
            if (!string.IsNullOrWhiteSpace(Configuration.Synchronization.State.SetValueOnChangeTo))
            {
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "sync_state");
                throw new BelroDorException(ErrorCode.FeatureNotAvailable, "Invalid configuration setting: 'synchronization/state'. The state synchronization is currently not available for BelroDor for Jira." + extraNote2);
            }

            if (Configuration.Synchronization.AreaPath.Mode != PathSyncMode.DoNotSync)
            {
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "sync_area");
                throw new BelroDorException(ErrorCode.FeatureNotAvailable, "Invalid configuration setting: 'synchronization/areaPath'. The area path synchronization is currently not available for BelroDor for Jira." + extraNote2);
            }

            if (Configuration.Synchronization.IterationPath.Mode != PathSyncMode.DoNotSync)
            {
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "sync_iter");
                throw new BelroDorException(ErrorCode.FeatureNotAvailable, "Invalid configuration setting: 'synchronization/iterationPath'. The iteration path synchronization is currently not available for BelroDor for Jira." + extraNote2);
            }

            if (Configuration.Synchronization.Automation.Enabled)
            {
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "sync_autom");
                throw new BelroDorException(ErrorCode.FeatureNotAvailable, "Invalid configuration setting: 'synchronization/automation'. Synchronizing automation flag for Test Cases is currently not available for BelroDor for Jira." + extraNote2);
            }

            if (Configuration.Synchronization.Attachments.Enabled)
            {
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "sync_attach");
                throw new BelroDorException(ErrorCode.FeatureNotAvailable, "Invalid configuration setting: 'synchronization/attachments'. The attachment synchronization is currently not available for BelroDor for Jira." + extraNote2);
            }

            if (Configuration.Customizations.ResetTestCaseState.Enabled)
            {
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "cust_" + Configuration.Customizations.ResetTestCaseState.GetCustomizationName());
                throw new BelroDorException(ErrorCode.FeatureNotAvailable, "Invalid configuration setting: 'customizations/resetTestCaseState'. The Reset Test Case State customization is currently not available for BelroDor for Jira." + extraNote2);
            }

            if (Configuration.Customizations.RequirementSynchronization.Enabled)
            {
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "cust_" + Configuration.Customizations.RequirementSynchronization.GetCustomizationName());
                throw new BelroDorException(ErrorCode.FeatureNotAvailable, "Invalid configuration setting: 'customizations/requirementSynchronization'. The Requirement Synchronization customization is currently not available for BelroDor for Jira." + extraNote2);
            }

            // Any configured hierarchy, even one, is refused for Jira.
            if (Configuration.Hierarchies.Any())
            {
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "sync_hiers");
                throw new BelroDorException(ErrorCode.FeatureNotAvailable, "Invalid configuration setting: 'hierarchies'. Synchronizing Test Case hierarchies is currently not available for BelroDor for Jira." + extraNote2);
            }

            // These values are written into Configuration, not Settings; ResolveConfiguration
            // later copies UseExpectedResult and SyncDataTableAsText into Settings, so Jira runs
            // always get plain-text data tables and no expected-result mapping.
            Configuration.Synchronization.Format.SyncDataTableAsText = true;
            Configuration.Synchronization.Format.UseExpectedResult = false;
            Configuration.Synchronization.Format.ShowParameterListStep = ShowParameterListStepOption.None;
        }


        /// <summary>
        /// Initializes other additional services.
        /// </summary>
        protected virtual void InitializeServices(CommandContext context)
        {
        }

        /// <summary>
        /// Fills Settings from Configuration in a fixed order where later steps read earlier
        /// results. It appends to Settings.FieldUpdaters without clearing it first. The field
        /// updaters come in this order: state, area path, iteration path, configured field updates,
        /// additional steps, field defaults.
        /// </summary>
        internal virtual void ResolveConfiguration(CommandContext context)
        {
            // Set first because GetLicenseFilePath combines the default license file name with
            // Settings.BaseFolder.
            Settings.BaseFolder = GetBaseFolder(Configuration, context.FileSystem);

            Settings.ConfiguredDefaultFeatureLanguage = GetDefaultFeatureLanguage(Configuration);

            // A resolved key takes precedence; the license file path is only set when no key was
            // found, and is null otherwise.
            Settings.LicenseKey = ResolveLicenseKey(context);
            Settings.LicenseFilePath = Settings.LicenseKey != null ? null : GetLicenseFilePath(Configuration);
            Settings.DisableStats = Configuration.ToolSettings.DisableStats;
#pragma warning disable 618
            Settings.OutputLevel = Configuration.ToolSettings.OutputLevel;
#pragma warning restore 618
            Settings.LocalTestCaseFilter = GetLocalTestCaseFilter(Configuration, context);
            Settings.SourceFileFilter = GetSourceFileFilter(Configuration, context);

            Settings.IsDryRun = Configuration.ToolSettings.DryRun;

            Settings.TagScope = GetTagScope(Configuration, context);
            Settings.SourceFileScope = GetSourceFileScope(Configuration, context);

            // Must run before AddAreaPathUpdater and AddIterationPathUpdater, which read
            // Settings.RemoteProjectName through NormalizePath.
            ResolveRemoteSettings(context);

            Settings.TestCaseTagPrefix = Configuration.Synchronization.TestCaseTagPrefix;
            Settings.DisableLocalChanges = Configuration.Synchronization.DisableLocalChanges;

            // Yields 0 unless forced updates are enabled.
            Settings.ForceSynchronizationLevel = GetForceSynchronizationLevel(Configuration);

            // EnableCreatingNewLocalTestCases is evaluated before the pull checks, so a
            // configuration with creating enabled but pull disabled fails with the
            // creating-new-files error rather than the pull-not-enabled error.
            if (context.SyncAction == SyncAction.Pull)
            {
                Settings.EnableCreatingNewLocalTestCases = GetEnableCreatingNewLocalTestCases(Configuration);
                if (!Configuration.Synchronization.Pull.Enabled)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.PullingNotEnabledForPullCommand, "In order to use the 'pull' command, the pull has to be enabled in the configuration ('synchronization/pull/enabled')");
                }

                if (Configuration.Synchronization.DisableLocalChanges)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.PullingAndLocalChargesDisabled, "In order to use the 'pull' command, the local changes cannot be disabled in the configuration ('synchronization/disableLocalChanges') and the --disableLocalChanges switch cannot be used.");
                }
            }

            // A null condition from the parser means no automation condition was configured.
            Settings.AutomationCondition = GetAutomationCondition(Configuration, context);
            AddStateUpdater(Configuration.Synchronization.State, context);
            AddAreaPathUpdater(Configuration, context);
            AddIterationPathUpdater(Configuration, context);
            // Assigned before the requirement loop because
            // GetWorkItemLinkSpecificationsForRequirements merges requirement links with these
            // test case link specifications.
            Settings.ResourceLinkSpecifications = GetWorkItemLinkSpecificationsForTestCaseLinks(Configuration);

            // These copies pick up values forced by CheckJiraConfiguration, which runs earlier in
            // Perform.
            Settings.UseExpectedResultForThenSteps = Configuration.Synchronization.Format.UseExpectedResult;
            Settings.SynchronizeDataTableAsPlainText = Configuration.Synchronization.Format.SyncDataTableAsText;
            Settings.PrefixTitle = Configuration.Synchronization.Format.PrefixTitle;

            // Explicit field updates from configuration are appended after the state, area path
            // and iteration path updaters added above.
            Settings.FieldUpdaters.AddRange(FieldUpdateConfigurationParser.Parse(Configuration.Synchronization.FieldUpdates, context));

            AddAdditionalSteps(Configuration.Customizations.AdditionalSteps, context);
            AddFieldUpdatersForFieldDefaults(Configuration.Customizations.FieldDefaults, context);

            // Null when the branch tag customization is disabled, even if a prefix is configured.
            Settings.BranchTagPrefix = GetCustomizationValue(Configuration.Customizations.BranchTag, _ => _.Prefix);
            // TagTransformation is only assigned when enabled; otherwise Settings keeps whatever
            // value it already had.
            if (Configuration.Customizations.TagTextMapTransformation.Enabled)
            {
                Settings.TagTransformation = new TagTextMapTransformation(Configuration.Customizations.TagTextMapTransformation.TextMap);
            }
            Settings.IgnoredTestCaseTags = GetIgnoredTestCaseTags(Configuration);
            Settings.SupportedLocalTags = GetSupportedLocalTags(Configuration);
            Settings.ResetStateCondition = GetResetStateCondition(Configuration, context);

            // RequirementSynchronizations is only replaced when the customization is enabled;
            // otherwise any existing value is left untouched.
            if (Configuration.Customizations.RequirementSynchronization.Enabled)
            {
                var requirementSynchronizations = new List<RequirementSynchronizationSpecification>();
                foreach (var requirement in Configuration.Customizations.RequirementSynchronization.Requirements)
                {
                    var resourceLinkSpecifications = GetWorkItemLinkSpecificationsForRequirements(requirement.Links);
                    // The per-requirement branch tag prefix is honored only when the branch tag
                    // customization is enabled; otherwise it becomes null and the message below
                    // reports that it was ignored.
                    string branchTagPrefix = context.Settings.Configuration.Customizations.BranchTag.Enabled ? requirement.BranchTagPrefix : null;

                    // Fires only when a prefix was configured but dropped, so requirements without
                    // a prefix produce no message.
                    if (branchTagPrefix == null && requirement.BranchTagPrefix != null)
                    {
                        context.Tracer.TraceInformation($"Branch tag prefix '{requirement.BranchTagPrefix}' is ignored for requirements with tag prefix '{requirement.TagPrefix}', because branch tag customization is not enabled.");
                    }

                    // A null parsed condition is passed through as is; the link specifications
                    // already include inherited test case links.
                    var requirementSynchronization = new RequirementSynchronizationSpecification(requirement,
                        LocalTestCaseExpressionParser.ParseExpressionOrNull(requirement.Condition, context),
                        resourceLinkSpecifications, branchTagPrefix);

                    requirementSynchronization.FieldUpdaters.AddRange(FieldUpdateConfigurationParser.Parse(requirement.FieldUpdates, context));

                    // Without field updaters the requirement is still kept; the hint shows a
                    // sample configuration fragment with this requirement's tag prefix filled in.
                    if (!requirementSynchronization.FieldUpdaters.Any())
                    {
                        var helperJson =
@"{
  ""customizations"": {
    ""requirementSynchronization"": {
      ""enabled"": true,
      ""requirements"": [
        {
          ""tagPrefix"": """ + requirementSynchronization.TagPrefix + @""",
          [...]
          ""fieldUpdates"": {
            ""Description"": ""{requirement-description:MarkdownToHtml}"",
            ""Acceptance Criteria"": ""{requirement-acceptance-criteria:MarkdownToHtml}""
          }
        }
      ]
    }
  }
}";
                        context.Tracer.TraceHint($"The requirement with tag prefix '{requirementSynchronization.TagPrefix}' was configured without any field updaters, so only the title and the tags are synchronized. Consider adding field updaters to synchronize the requirement description and acceptance criteria." + Environment.NewLine + helperJson);
                    }

                    requirementSynchronizations.Add(requirementSynchronization);
                }

                // Requirements appear in the array in the same order as in the configuration.
                Settings.RequirementSynchronizations = requirementSynchronizations.ToArray();
            }
        }

        /// <summary>
        /// The configured License value wins over the environment variable. The configured value is
        /// trimmed and passed through placeholder resolution, and may end up null. The environment
        /// value is used only if it is non-blank and LicenseReader.IsLicenseKey accepts it, and it
        /// is returned trimmed.
        /// </summary>
        private string ResolveLicenseKey(CommandContext context)
        {
            if (!string.IsNullOrWhiteSpace(Configuration.ToolSettings.License))
            {
                return ValuePlaceholderResolver.ResolveGenericPlaceholders(Settings, Configuration.ToolSettings.License.Trim())?.ToString();
            }

            // The IsLicenseKey test is applied to the untrimmed environment value, while the
            // returned key is trimmed.
            var licenseKeyFromEnv = Environment.GetEnvironmentVariable("BELRODOR_LICENSE_KEY");
            return !string.IsNullOrWhiteSpace(licenseKeyFromEnv) && LicenseReader.IsLicenseKey(licenseKeyFromEnv) ? licenseKeyFromEnv.Trim() : null;
        }

        /// <summary>
        /// Public so remote settings can be resolved again after a change; resetAuthenticationMode
        /// false skips the "conf" telemetry event for repeat calls.
        /// </summary>
        public void ResolveRemoteSettings(CommandContext context, bool resetAuthenticationMode = true)
        {
            // Tested before known remotes are merged, so "conf" marks credentials given directly
            // in the configuration or command line.
            if (Configuration.Remote.AreCredentialsSpecified && resetAuthenticationMode)
            {
                TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "conf");
            }
            
            // Known-remote values must be merged first, since the URL, security protocol and
            // authentication settings below read the merged Remote section.
            ResolveRemoteConfiguration(context);

            // Throws a configuration error when the project URL is missing or cannot be parsed,
            // which stops the rest of this method.
            Settings.RemoteServerUrl = GetRemoteServerUrl(Configuration);
            Settings.RemoteProjectName = GetProjectName(Configuration);
            Settings.RemoteProjectUrl = GetProjectUrl(Configuration);
            Settings.SecurityProtocol = Configuration.Remote.SecurityProtocol;
            // Parses the project URL a second time through GetRemoteServerUrl and compares its
            // host with the hosted-service host names, ignoring case.
            Settings.IsAdoCloudService = GetIsAdoCloudService(Configuration);

            // The last argument is false only for the license-check action.
            Settings.Authentication = AuthenticationServices.GetAuthenticationMethodSettings(Configuration, Settings, context.SyncAction != SyncAction.LicenseCheck);
        }

        /// <summary>
        /// Fills unset Remote fields from known-remote entries whose project URL matches the
        /// configured one. Entries ending in "*" match by prefix, others must be exactly equal.
        /// Longer patterns are applied first, and because values are only copied into null fields,
        /// the most specific match wins each field.
        /// </summary>
        public void ResolveRemoteConfiguration(CommandContext context)
        {
            // With no known remotes, Remote is left exactly as configured and the context flags
            // below are not set.
            if (Configuration.KnownRemotes.Count == 0)
            {
                return;
            }

            // Choose the appropriate remote configuration by BaseUrl
            List<KnownRemoteConfiguration> knownRemotesForUrl = new List<KnownRemoteConfiguration>();
            // Entries without a project URL cannot match and are skipped.
            foreach (var knownRemote in Configuration.KnownRemotes.Where(r => !string.IsNullOrWhiteSpace(r.GetCombinedProjectUrl())))
            {
                string remoteProjectUrl = knownRemote.GetCombinedProjectUrl();

                if (remoteProjectUrl.EndsWith("*"))
                {
                    string basicUrl = remoteProjectUrl.Substring(0, remoteProjectUrl.Length - 1);

                    if (Configuration.Remote.GetCombinedProjectUrl()?.StartsWith(basicUrl) == true)
                    {
                        knownRemotesForUrl.Add(knownRemote);
                    }
                }
                else
                {
                    // Equals is ordinal and case-sensitive, so differing only in case or a
                    // trailing slash is not a match.
                    if (remoteProjectUrl.Equals(Configuration.Remote.GetCombinedProjectUrl()))
                    {
                        knownRemotesForUrl.Add(knownRemote);
                    }
                }
            }

            // Credential presence is captured before merging so the check after the loop can tell
            // whether the merge supplied the credentials.
            if (knownRemotesForUrl.Any())
            {
                var wereCredentialsSpecifiedInUserConfig = Configuration.Remote.AreCredentialsSpecified;
                knownRemotesForUrl = knownRemotesForUrl.OrderByDescending(r => r.GetCombinedProjectUrl().Length).ToList();

                foreach (var knownRemote in knownRemotesForUrl)
                {
                    context.Tracer?.LogVerbose("  Considering remote configuration for '" + knownRemote.GetCombinedProjectUrl() + "'...");

                    // For AzureDevOps, when the known remote holds a token in its User line and
                    // the command line already gave a token as Password without a user, the known
                    // remote's user is not copied, so the two tokens are not combined.
                    if (context.Settings.Product == BelroDorProduct.AzureDevOps &&
                        knownRemote.User != null && knownRemote.Password == null &&                         // user-level config: 'user: 0000000000000000' (PAT in the User line)
                        AuthenticationServices.IsPAT(knownRemote.User) &&
                        Configuration.Remote.User == null &&                                            // the CLI does not specify user
                        Configuration.Remote.Password != null &&                                        // the CLI specified the PAT in the Password line
                        AuthenticationServices.IsPAT(Configuration.Remote.Password))
                    {
                        // In this case neither User nor Password is taken from this known remote.
                        Configuration.Remote.User = null;
                    }
                    else
                    {
                        // Null-coalescing assignment only fills fields still null, so values from
                        // the command line, the configuration or a longer-matching entry are kept.
                        Configuration.Remote.User ??= knownRemote.User;
                        Configuration.Remote.Password ??= knownRemote.Password;
                    }
                    // These connection and authentication fields are filled from every matching
                    // entry, including the token case above.
                    Configuration.Remote.SecurityProtocol ??= knownRemote.SecurityProtocol;
                    Configuration.Remote.IgnoreCertificateErrorsForThumbprint ??= knownRemote.IgnoreCertificateErrorsForThumbprint;

                    Configuration.Remote.AuthenticationMethod ??= knownRemote.AuthenticationMethod;
                    Configuration.Remote.TenantId ??= knownRemote.TenantId;
                    Configuration.Remote.AuthenticationCertificateThumbprint ??= knownRemote.AuthenticationCertificateThumbprint;
                }
                
                // Only when credentials were absent before merging and present afterwards is the
                // resolution credited to the known remotes.
                if (!wereCredentialsSpecifiedInUserConfig && Configuration.Remote.AreCredentialsSpecified)
                {
                    TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "conf_user");
                    // The context records the considered entries, sorted longest URL first.
                    if (context != null)
                    {
                        context.CredentialsResolvedFromUserConfig = true;
                        context.ConsideredRemotesFromUserConfig = knownRemotesForUrl.ToArray();
                    }
                }
            }
        }


        /// <summary>
        /// BaseFolder takes precedence over the configuration's own base folder; a null result is
        /// an unspecified error, and a folder missing on the given file system is a configuration
        /// error.
        /// </summary>
        private string GetBaseFolder(BelroDorConfiguration configuration, IFileSystem fileSystem)
        {
            var baseFolder = configuration.BaseFolder ?? configuration.ConfigurationBaseFolder;
            if (baseFolder == null)
            {
                throw new BelroDorException(ErrorCode.UnspecifiedError, "Unable to access base folder from configuration.");
            }

            if (!fileSystem.Directory.Exists(baseFolder))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.BaseDirNotFound, "Unable to access directory '" + baseFolder + "'. Please make sure to run BelroDor from a valid working directory.");
            }
            return baseFolder;
        }

        /// <summary>
        /// Without an explicit LicensePath, the file "belrodor.lic" in the resolved base folder is
        /// used; an explicit path is returned unchanged.
        /// </summary>
        private string GetLicenseFilePath(BelroDorConfiguration configuration)
        {
            if (configuration.ToolSettings.LicensePath == null)
            {
                return Path.Combine(Settings.BaseFolder, "belrodor.lic");
            }

            return configuration.ToolSettings.LicensePath;
        }

        private ILocalTestCaseExpression GetLocalTestCaseFilter(BelroDorConfiguration configuration, CommandContext context)
        {
            return LocalTestCaseExpressionParser.ParseExpressionOrNull(configuration.ToolSettings.LocalTestCaseFilter, context);
        }

        private ILocalTestCaseExpression GetSourceFileFilter(BelroDorConfiguration configuration, CommandContext context)
        {
            return LocalTestCaseExpressionParser.ParseSourceFileExpressionOrNull(configuration.ToolSettings.SourceFileFilter, context);
        }

        private ILocalTestCaseExpression GetTagScope(BelroDorConfiguration configuration, CommandContext context)
        {
            return LocalTestCaseExpressionParser.ParseExpressionOrNull(configuration.Local.Condition, context);
        }

        private ILocalTestCaseExpression GetSourceFileScope(BelroDorConfiguration configuration, CommandContext context)
        {
            return LocalTestCaseExpressionParser.ParseSourceFileExpressionsOrNull(configuration.Local.SourceFiles, context);
        }

        /// <summary>
        /// Null or empty means no default language; any other value must be a culture name that
        /// CultureInfo accepts.
        /// </summary>
        private CultureInfo GetDefaultFeatureLanguage(BelroDorConfiguration configuration)
        {
            if (string.IsNullOrEmpty(configuration.Local.DefaultDocumentLanguage))
            {
                return null;
            }

            try
            {
                // An unknown culture name throws from the CultureInfo constructor and is wrapped
                // as an InvalidDefaultDocumentLanguage configuration error.
                return new CultureInfo(configuration.Local.DefaultDocumentLanguage);
            }
            catch (Exception ex)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.InvalidDefaultDocumentLanguage, "Invalid default feature language: " + configuration.Local.DefaultDocumentLanguage, ex);
            }
        }

        /// <summary>
        /// Reports a missing URL with its own error before attempting to parse; a parse failure is
        /// wrapped as an InvalidServerUrl configuration error that includes the URL.
        /// </summary>
        private string GetRemoteServerUrl(BelroDorConfiguration configuration)
        {
            AssertRemoteProjectUrlSpecified(configuration);
            string serverUrl;
            try
            {
                ParseProjectUrl(configuration, out serverUrl, out _);
            }
            catch (Exception ex)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.InvalidServerUrl, "Invalid Azure DevOps project URL: " + configuration.Remote.GetCombinedProjectUrl(), ex);
            }

            return serverUrl;
        }

        private void AssertRemoteProjectUrlSpecified(BelroDorConfiguration configuration)
        {
            if (configuration.Remote.GetCombinedProjectUrl() == null)
            {
                // ToCamelCase turns the property names into the configuration key, producing
                // "remote/projectUrl" in the message.
                throw new BelroDorConfigurationException(ConfigErrorCode.MissingRemoteProjectUrl, "Azure DevOps project URL is not specified. Please set the config file value: '" + ToCamelCase(nameof(BelroDorConfiguration.Remote)) + "/" + ToCamelCase(nameof(RemoteConfiguration.ProjectUrl)) + "'");
            }
        }

        /// <summary>
        /// Unlike GetRemoteServerUrl, a parse failure here is not an error: the project name falls
        /// back to "???".
        /// </summary>
        private string GetProjectName(BelroDorConfiguration configuration)
        {
            AssertRemoteProjectUrlSpecified(configuration);
            string projectName;
            try
            {
                ParseProjectUrl(configuration, out var serverUrl, out projectName);
            }
            catch (Exception)
            {
                projectName = "???";
            }
            return projectName;
        }

        /// <summary>
        /// Trailing slashes are removed and "+" becomes "%20"; for example "P/My+Project/" becomes
        /// "P/My%20Project".
        /// </summary>
        private string GetProjectUrl(BelroDorConfiguration configuration)
        {
            AssertRemoteProjectUrlSpecified(configuration);
            return configuration.Remote.GetCombinedProjectUrl().TrimEnd('/').Replace("+", "%20");
        }

        /// <summary>
        /// Asserts again so direct callers also get the missing-URL error instead of a parse
        /// failure on null.
        /// </summary>
        private void ParseProjectUrl(BelroDorConfiguration configuration, out string serverUrl, out string projectName)
        {
            AssertRemoteProjectUrlSpecified(configuration);
            SharedBelroDorServices.ParseTfsProjectUrl(configuration.Remote.GetCombinedProjectUrl(), out serverUrl, out projectName);
        }

        private bool GetIsAdoCloudService(BelroDorConfiguration configuration)
        {
            var remoteServerUrl = new Uri(GetRemoteServerUrl(configuration));
            return remoteServerUrl.Host.EndsWith(".visualstudio.com", StringComparison.InvariantCultureIgnoreCase) ||
                   remoteServerUrl.Host.Equals("dev.azure.com", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The forced level comes from an obsolete member, hence the suppressed obsolete warning;
        /// when forcing is off the result is 0 regardless of that level.
        /// </summary>
        private int GetForceSynchronizationLevel(BelroDorConfiguration configuration)
        {
            if (configuration.ToolSettings.ForceUpdate)
            {
#pragma warning disable 618
                return configuration.ToolSettings.ForceUpdateLevel;
#pragma warning restore 618
            }
            return 0;
        }

        /// <summary>
        /// Returns false when the option is off; when it is on, pulling must be enabled and the
        /// remote scope must be something other than None or Unspecified, otherwise it throws.
        /// </summary>
        public bool GetEnableCreatingNewLocalTestCases(BelroDorConfiguration configuration)
        {
            if (!configuration.Synchronization.Pull.EnableCreatingNewLocalTestCases)
            {
                return false;
            }

            if (!configuration.Synchronization.Pull.Enabled ||
                configuration.Remote.Scope.IsType("None") ||
                configuration.Remote.Scope.IsType("Unspecified"))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.PullingNotConfiguredForCreatingNewFiles, "The 'enableCreatingScenariosForNewTestCases' option can only be used if both pulling is enabled and a remote scope has been configured.");
            }

            return true;
        }

        private ILocalTestCaseExpression GetAutomationCondition(BelroDorConfiguration configuration, CommandContext context)
        {
            return LocalTestCaseExpressionParser.ParseExpressionOrNull(configuration.Synchronization.Automation.Condition, context);
        }

        /// <summary>
        /// Adds a "System.State" updater only when a target state is set; it uses the configured
        /// condition and fires on both scenario add and scenario change.
        /// </summary>
        private void AddStateUpdater(StateConfiguration stateConfiguration, CommandContext context)
        {
            if (string.IsNullOrEmpty(stateConfiguration.SetValueOnChangeTo))
            {
                return;
            }

            Settings.FieldUpdaters.Add(FieldUpdateConfigurationParser.Parse("System.State", new FieldUpdateValueConfiguration { Condition = stateConfiguration.Condition, Value = stateConfiguration.SetValueOnChangeTo, Update = FieldUpdateEvent.ScenarioAdd | FieldUpdateEvent.ScenarioChange }, context));
        }

        /// <summary>
        /// Only the SetToConfiguredValue mode adds an updater; it fires when a tested requirement
        /// is added, with the value normalized under the project name.
        /// </summary>
        private void AddAreaPathUpdater(BelroDorConfiguration configuration, CommandContext context)
        {
            if (configuration.Synchronization.AreaPath.Mode != PathSyncMode.SetToConfiguredValue)
            {
                return;
            }

            var areaPath = NormalizePath(configuration.Synchronization.AreaPath.Value);
            Settings.FieldUpdaters.Add(FieldUpdateConfigurationParser.Parse("System.AreaPath", new FieldUpdateValueConfiguration { Value = areaPath, Update = FieldUpdateEvent.TestedRequirementAdd }, context));
        }

        /// <summary>
        /// Same rule as the area path updater, applied to the iteration path field.
        /// </summary>
        private void AddIterationPathUpdater(BelroDorConfiguration configuration, CommandContext context)
        {
            if (configuration.Synchronization.IterationPath.Mode != PathSyncMode.SetToConfiguredValue)
            {
                return;
            }

            var iterationPath = NormalizePath(configuration.Synchronization.IterationPath.Value);
            Settings.FieldUpdaters.Add(FieldUpdateConfigurationParser.Parse("System.IterationPath", new FieldUpdateValueConfiguration { Value = iterationPath, Update = FieldUpdateEvent.TestedRequirementAdd }, context));
        }

        /// <summary>
        /// Produces a project-rooted path without a trailing backslash. With project "Proj":
        /// "Proj\Team" and "Team" both become "Proj\Team", and "Proj" becomes "Proj\" and then
        /// "Proj". A null path throws ArgumentNullException.
        /// </summary>
        private string NormalizePath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            var projectName = Settings.RemoteProjectName;
            // The project name prefix is matched ignoring case and removed so it is not doubled
            // when re-added below.
            if (path.StartsWith(projectName, StringComparison.CurrentCultureIgnoreCase))
            {
                path = path.Substring(projectName.Length);
            }
            if (!path.StartsWith(@"\"))
            {
                path = @"\" + path;
            }
            // The project name is re-added in the casing of Settings.RemoteProjectName.
            return (Settings.RemoteProjectName + path).TrimEnd('\\');
        }

        /// <summary>
        /// Test case link specifications are built without a base, so none of them is marked as
        /// inheriting its type.
        /// </summary>
        private ResourceLinkSpecification[] GetWorkItemLinkSpecificationsForTestCaseLinks(BelroDorConfiguration configuration)
        {
            return GetWorkItemLinkSpecifications(configuration.Synchronization.Links);
        }

        /// <summary>
        /// Builds the requirement link specifications. Prefixes listed for the requirement override
        /// test case specifications with the same prefix and must have one, otherwise a
        /// configuration error is thrown. Test case specifications without an override are
        /// inherited. Overrides come first in the result, followed by inherited entries.
        /// </summary>
        private ResourceLinkSpecification[] GetWorkItemLinkSpecificationsForRequirements(List<LinkConfiguration> linkConfigurations)
        {
            // Each overriding prefix looks up its base among Settings.ResourceLinkSpecifications,
            // so those must already be resolved.
            var overriddenSpecs = GetWorkItemLinkSpecifications(linkConfigurations, prefix =>
            {
                var baseSpec = Settings.ResourceLinkSpecifications.FirstOrDefault(s => s.Prefix == prefix);
                if (baseSpec == null)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.MissingResourceLinkSpecificationForRequirementGeneratorBaseConfiguration, $"Invalid requirement link configuration. The base link configuration for the '{prefix}' prefix is not defined in 'synchronization/links'.");
                }

                return baseSpec;
            });

            // Inherited entries that have a Type are rebuilt with the third and sixth arguments
            // forced to true; entries without a Type are reused as they are.
            var inheritedSpecs = Settings.ResourceLinkSpecifications
                .Where(s => overriddenSpecs.All(os => os.Prefix != s.Prefix))
                .Select(s => s.Type != null
                    ? new ResourceLinkSpecification(s.Prefix, s.Type, true, s.LinkTemplate, s.TargetType, true)
                    : s);

            var result = new List<ResourceLinkSpecification>();
            result.AddRange(overriddenSpecs);
            result.AddRange(inheritedSpecs);
            return result.ToArray();
        }

        /// <summary>
        /// Builds one specification per distinct tag prefix, in first-appearance order. When a
        /// prefix is listed more than once, only its first entry is used. Each field missing from
        /// that entry is taken from the base specification if one is given.
        /// </summary>
        private ResourceLinkSpecification[] GetWorkItemLinkSpecifications(List<LinkConfiguration> linkConfigurations, Func<string, ResourceLinkSpecification> getBaseSpec = null)
        {
            return linkConfigurations
                .Select(l => l.TagPrefix)
                .Distinct()
                .Select(prefix =>
                {
                    var baseSpec = getBaseSpec?.Invoke(prefix);
                    // First returns the earliest entry with this prefix, so later duplicates are
                    // ignored.
                    var spec = linkConfigurations.First(l => l.TagPrefix == prefix);

                    // The third argument is true only when the type came from the base, meaning a
                    // base Type exists and the entry has no Relationship of its own; the last
                    // argument is the negation of DisableTracking.
                    return new ResourceLinkSpecification(prefix,
                        spec.Relationship ?? baseSpec?.Type,
                        baseSpec?.Type != null && spec.Relationship == null,
                        spec.LinkTemplate ?? baseSpec?.LinkTemplate,
                        spec.TargetType ?? baseSpec?.TargetType,
                        !spec.DisableTracking);
                }).ToArray();
        }

        /// <summary>
        /// Each default value becomes an unconditional updater for its field key, firing when a
        /// tested requirement is added; nothing is added when the customization is disabled.
        /// </summary>
        private void AddFieldUpdatersForFieldDefaults(FieldDefaultsConfiguration customizationsFieldDefaults, CommandContext context)
        {
            if (!customizationsFieldDefaults.Enabled) return;
            foreach (var fieldDefault in customizationsFieldDefaults.DefaultValues)
            {
                Settings.FieldUpdaters.Add(FieldUpdateConfigurationParser.Parse(fieldDefault.Key, new FieldUpdateValueConfiguration { Value = fieldDefault.Value, Update = FieldUpdateEvent.TestedRequirementAdd }, context));
            }
        }

        /// <summary>
        /// Returns the accessor's value only for an enabled customization and null otherwise, which
        /// is why TValue is limited to reference types.
        /// </summary>
        private TValue GetCustomizationValue<TCustomization, TValue>(TCustomization customizationConfig, Func<TCustomization, TValue> valueAccessor)
            where TCustomization : CustomizationConfiguration
            where TValue : class
        {
            if (!customizationConfig.Enabled)
            {
                return null;
            }

            return valueAccessor(customizationConfig);
        }

        /// <summary>
        /// Null tags, including those of a disabled customization, are passed to the parser as is.
        /// </summary>
        private ITagNameExpression GetIgnoredTestCaseTags(BelroDorConfiguration configuration)
        {
            return TagNameExpressionParser.ParseExpressionsOrNull(GetCustomizationValue(configuration.Customizations.IgnoreTestCaseTags, _ => _.Tags));
        }

        /// <summary>
        /// A non-empty not-supported list wins and is parsed with true, then negated. An empty or
        /// missing one falls through to the supported list, which is parsed with false. Null is
        /// returned when neither list is available or the customization is disabled.
        /// </summary>
        private ITagNameExpression GetSupportedLocalTags(BelroDorConfiguration configuration)
        {
            var notSupportedTags = GetCustomizationValue(configuration.Customizations.IgnoreNotSupportedLocalTags, _ => _.NotSupportedTags);
            if (notSupportedTags != null && notSupportedTags.Length > 0)
            {
                return TagNameExpressionParser.ParseExpressions(notSupportedTags, true).Negate();
            }
            var supportedTags = GetCustomizationValue(configuration.Customizations.IgnoreNotSupportedLocalTags, _ => _.SupportedTags);
            if (supportedTags == null)
            {
                return null;
            }
            return TagNameExpressionParser.ParseExpressions(supportedTags, false);
        }

        /// <summary>
        /// A disabled customization gives a null condition, which the parser receives as is.
        /// </summary>
        private ILocalTestCaseExpression GetResetStateCondition(BelroDorConfiguration configuration, CommandContext context)
        {
            return LocalTestCaseExpressionParser.ParseExpressionOrNull(GetCustomizationValue(configuration.Customizations.ResetTestCaseState, _ => _.Condition), context);
        }

        /// <summary>
        /// For each rule, the step text is wrapped in an updater that fires when a local test case
        /// is added from remote. A rule without a condition uses an always-true expression. The
        /// updater is added with the rule's position and outcome flag.
        /// </summary>
        private void AddAdditionalSteps(AdditionalStepsConfiguration additionalStepsConfiguration, CommandContext context)
        {
            if (!additionalStepsConfiguration.Enabled)
            {
                return;
            }

            foreach (var rule in additionalStepsConfiguration.Rules)
            {
                var defaultFieldUpdater = new FieldValueUpdater(LocalTestCaseExpressionParser.ParseExpressionOrNull(rule.Condition, context) ?? new LocalTestCaseExpressionParser.True(), rule.Step, FieldUpdateEvent.RemoteToLocalTestCaseAdd);
                Settings.FieldUpdaters.Add(new AdditionalStepsUpdater(new IFieldValueUpdater[] { defaultFieldUpdater }, ValuePlaceholderResolver, rule.Position, rule.IsOutcomeStep));
            }
        }

        /// <summary>
        /// Lowercases only the first character, e.g. "ProjectUrl" to "projectUrl"; it expects a
        /// non-empty string and is only called with nameof results here.
        /// </summary>
        private string ToCamelCase(string value)
        {
            return value[0].ToString().ToLowerInvariant() + value.Substring(1);
        }
    }
}

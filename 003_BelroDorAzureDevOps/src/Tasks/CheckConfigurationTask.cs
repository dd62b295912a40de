/*
 * Validates the loaded configuration as the first step of a synchronization run and copies the
 * resolved values into the shared SyncSettings object. Perform checks the product and any
 * command-specific requirements, applies the Jira-only restrictions and forced format options, and
 * merges matching known-remote entries into the remote section. It then calls
 * ResolveConfiguration, which turns raw values into parsed tag expressions, file filters, URLs,
 * credentials and paths. Any exception that EventTracker.IsNormalError accepts is traced as a
 * failed verification and returned as TaskResult.ConfigurationError. Stats are disabled only after
 * resolution, because ResolveConfiguration overwrites DisableStats with the configured value.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Expressions;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Shared;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(0)]
    public class CheckConfigurationTask : BelroDorTaskBase, ICheckConfigurationTask
    {
        /// <summary>
        /// Category under which Perform logs the full configuration dump at diagnostic level.
        /// </summary>
        public const string DiagCategory = "BelroDorConfiguration";

        /// <summary>
        /// Shared settings object: Perform reads Product and DisableStats from it, and
        /// ResolveConfiguration writes every resolved value into it.
        /// </summary>
        protected readonly SyncSettings _settings;
        /// <summary>
        /// Several steps change this configuration in place: the Jira format overrides, the merged
        /// known-remote values and a password read at the prompt. Later readers therefore see the
        /// adjusted values, not the raw file.
        /// </summary>
        protected readonly BelroDorConfiguration _configuration;
        /// <summary>
        /// Used only by GetPassword, to prompt when a user is set but no password is configured and
        /// PAT authentication is not detected.
        /// </summary>
        protected readonly IPasswordHelper _passwordHelper;

        public CheckConfigurationTask(SyncSettings settings, BelroDorConfiguration configuration, IPasswordHelper passwordHelper)
        {
            _settings = settings;
            _configuration = configuration;
            _passwordHelper = passwordHelper;
        }

        /// <summary>
        /// Returns Skipped when there is no configuration, ConfigurationError when a normal error
        /// is thrown during validation or resolution, and Completed otherwise. The step order
        /// matters, because later checks read values that earlier steps merge or override.
        /// </summary>
        public override TaskResult Perform(SynchronizationContext context)
        {
            // With a null configuration nothing is validated or resolved. Only the DisableStats
            // value already on the settings is honored before skipping.
            if (_configuration.NullConfiguration)
            {
                if (_settings.DisableStats)
                {
                    EventTracker.Disable();
                    TelemetryService.Instance.DisableStats();
                }
                return TaskResult.Skipped;
            }

            // Assigned before the try block, so the settings reference the configuration even when
            // validation later fails.
            _settings.Configuration = _configuration;
            // Set before any check runs, so the telemetry calls in CheckJiraConfiguration and
            // ResolveRemoteConfiguration already have the run's tracer.
            TelemetryService.Instance.SetTracer(context.Tracer);

            try
            {
                // IsDefined rejects numeric values that match no declared member, such as a
                // product cast from 99. None is a declared member, so it needs its own check.
                if (!Enum.IsDefined(typeof(BelroDorProduct), _settings.Product) || _settings.Product == BelroDorProduct.None)
                {
                    throw new BelroDorException("Invalid BelroDor product!");
                }

                context.Tracer.LogVerbose("Configuration file(s) processed: ");
                foreach (string sourceFile in _configuration.SourceFiles)
                {
                    context.Tracer.LogVerbose("  " + sourceFile);
                }
                // Passed as a delegate rather than a string, so building the configuration text
                // can be left to the tracer.
                context.Tracer.LogDiag(DiagCategory, () => ConfigUtils.GetConfigurationString(_configuration));

                _configuration.CheckConfiguration();
                
                // The product check runs before the command checks, so an unsupported
                // publish-test-results run with the Jira product fails with the Jira message
                // first.
                if (_settings.Product == BelroDorProduct.Jira)
                {
                    CheckJiraConfiguration(context);
                }

                if (context.SyncAction == SyncAction.PublishTestResults)
                {
                    // One non-blank FilePath or a non-empty Files list is enough. A FilePath made
                    // only of whitespace counts as missing.
                    if (string.IsNullOrWhiteSpace(_configuration.PublishTestResults.TestResult.FilePath) &&
                        !_configuration.PublishTestResults.TestResult.Files.Any())
                    {
                        throw new BelroDorConfigurationException("If not specified the '--testResultFile' (-r) command line argument, 'filePath' or 'files' must be specified in 'publishTestResults/testResult' configuration. Invoke 'BelroDor4AzureDevOps help publish-test-results' to see the command line options.");
                    }

                    // Known remotes are merged first, so a test suite given there also counts.
                    ResolveRemoteConfiguration(context);
                    // A suite in either section satisfies this check. The multi-suite
                    // customization removes the requirement altogether.
                    if (_configuration.Remote.TestSuite == null && _configuration.PublishTestResults.TestSuite == null &&
                        !_configuration.Customizations.MultiSuitePublishTestResults.Enabled)
                    {
                        throw new BelroDorConfigurationException("For publishing test results, 'testSuite' must be specified either in 'remote' or in 'publishTestResults' configuration. The test suite can also be specified using the '--testSuite' command line option.");
                    }
                }

                // ResolveConfiguration merges known remotes again through ResolveRemoteSettings.
                // Each merge only fills fields that are still null, so a second pass changes
                // nothing already set and does not repeat the credential telemetry.
                ResolveConfiguration(context);

                // Runs last inside the try block, so normal errors thrown by an override are also
                // reported as configuration errors.
                InitializeServices(context);
            }
            catch (Exception ex) when (EventTracker.IsNormalError(ex))
            {
                // The start message is traced only on this failure path, paired with a done
                // message that carries the exception. Exceptions rejected by the filter propagate
                // out of Perform untraced.
                context.Tracer.TraceTaskStartMessage(this, "Verifying configuration...");
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Failure, ex);
                return TaskResult.ConfigurationError;
            }

            // Reads the value that ResolveConfiguration just copied from ToolSettings, not the
            // value the settings held on entry.
            if (_settings.DisableStats)
            {
                EventTracker.Disable();
                TelemetryService.Instance.DisableStats();
            }

            // Feature usage is tracked only on the success path, after stats may have been
            // disabled.
            TelemetryServiceEvents.TrackFeatureUsage(TelemetryService.Instance, _settings);

            return TaskResult.Completed;
        }

        /// <summary>
        /// Throws on the first unsupported setting it finds, recording the feature name with
        /// EventTracker and, for most checks, with telemetry first. If every check passes, it
        /// forces the format options and maps tool settings for the chosen TcmSolution.
        /// </summary>
        private void CheckJiraConfiguration(SynchronizationContext context)
        {
            var contactUs = " Contact us at support@tool-vendor.example for planned availability.";

            // Two TcmSolution values are rejected outright; any other value falls through to the
            // per-setting checks below.
            switch (_configuration.Jira.TcmSolution)
            {
                case JiraTcmSolution.ZephyrSquad:
                    EventTracker.TrackNotSupportedFeature("ZephyrSquad");
                    TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "jira_zepsq");
                    throw new BelroDorConfigurationException("The Zephyr Squad integration is currently not supported." + contactUs);

                case JiraTcmSolution.XRay:
                    EventTracker.TrackNotSupportedFeature("Xray");
                    TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "jira_xray");
                    throw new BelroDorConfigurationException("The XRay integration is currently not supported." + contactUs);
            }

            var contactUs2 = " Please contact support@tool-vendor.example for further information.";

            if (context.SyncAction == SyncAction.PublishTestResults)
            {
                EventTracker.TrackNotSupportedFeature("PublishTestResults");
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "comm_pubtr");
                throw new BelroDorException("The 'publish-test-results' command is currently not available for BelroDor for Jira." + contactUs2);
            }

            if (context.SyncAction == SyncAction.ReLink)
            {
                EventTracker.TrackNotSupportedFeature("ReLink");
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "comm_pubtr");
                throw new BelroDorException("The 're-link' command is currently not available for BelroDor for Jira." + contactUs2);
            }

            // A condition that is only whitespace counts as unset and is accepted.
            if (!string.IsNullOrWhiteSpace(_configuration.Synchronization.State.Condition))
            {
                EventTracker.TrackNotSupportedFeature("StateSync");
                throw new BelroDorException("Invalid configuration setting: 'synchronization/state'. The state synchronization is currently not available for BelroDor for Jira." + contactUs2);
            }

            // Ignore is the only path mode accepted here; Create and any other mode are rejected.
            if (_configuration.Synchronization.AreaPath.Mode != PathSyncMode.Ignore)
            {
                EventTracker.TrackNotSupportedFeature("AreaSync");
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "sync_area");
                throw new BelroDorException("Invalid configuration setting: 'synchronization/areaPath'. The area path synchronization is currently not available for BelroDor for Jira." + contactUs2);
            }

            if (_configuration.Synchronization.IterationPath.Mode != PathSyncMode.Ignore)
            {
                EventTracker.TrackNotSupportedFeature("IterationSync");
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "sync_area");
                throw new BelroDorException("Invalid configuration setting: 'synchronization/iterationPath'. The iteration path synchronization is currently not available for BelroDor for Jira." + contactUs2);
            }

            if (_configuration.Synchronization.Automation.Enabled)
            {
                EventTracker.TrackNotSupportedFeature("AutomationSync");
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "sync_autom");
                throw new BelroDorException("Invalid configuration setting: 'synchronization/automation'. Synchronizing automation flag for Test Cases is currently not available for BelroDor for Jira." + contactUs2);
            }

            if (_configuration.Synchronization.Attachments.Enabled)
            {
                EventTracker.TrackNotSupportedFeature("AttachmentSync");
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "sync_attach");
                throw new BelroDorException("Invalid configuration setting: 'synchronization/attachments'. The attachment synchronization is currently not available for BelroDor for Jira." + contactUs2);
            }

            if (_configuration.Customizations.ResetTestCaseState.Enabled)
            {
                EventTracker.TrackNotSupportedFeature("ResetTestCaseState");
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "cust_" + _configuration.Customizations.ResetTestCaseState.GetCustomizationName());
                throw new BelroDorException("Invalid configuration setting: 'customizations/resetTestCaseState'. The Reset Test Case State customization is currently not available for BelroDor for Jira." + contactUs2);
            }

            // This runs before ResolveRemoteConfiguration in Perform, so it sees only a test suite
            // set directly in the remote section, not one that a known remote would supply later.
            if ( _configuration.Remote.TestSuite != null)
            {
                EventTracker.TrackNotSupportedFeature("TestSuiteScope");
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "rem_scope_suite");
                throw new BelroDorException("Invalid configuration setting: 'remote/testSuite'. Specifying a remote Test Suite is currently not available for BelroDor for Jira." + contactUs2);
            }

            if (_configuration.Synchronization.Pull.EnableCreatingScenariosForNewTestCases)
            {
                EventTracker.TrackNotSupportedFeature("PullCreate");
                TelemetryServiceEvents.TrackNotSupportedFeature(TelemetryService.Instance, "pull_create");
                throw new BelroDorException("Invalid configuration setting: 'synchronization/pull/enableCreatingScenariosForNewTestCases'. Pulling new Test Cases as scenarios is currently not available for BelroDor for Jira. Create an empty scenario with a tag referring to the Test Case and preform pull." + contactUs2);
            }

            // Written into the configuration itself, so ResolveConfiguration later copies them
            // into settings: plain-text data tables on, expected results off. Whatever the file
            // specified is overridden.
            _configuration.Synchronization.Format.SyncDataTableAsText = true;
            _configuration.Synchronization.Format.UseExpectedResult = false;
            _configuration.Synchronization.Format.ShowParameterListStep = ShowParameterListStepOption.AsTable;

            // TestCase takes both the work item name and the relation name from the Jira section,
            // and Test sets only the relation name. Any other value leaves ToolSettings unchanged,
            // so GetWorkItemTypes keeps its defaults.
            switch (_configuration.Jira.TcmSolution)
            {
                case JiraTcmSolution.TestCase:
                    _configuration.ToolSettings.TestCaseWorkItemName = _configuration.Jira.TestCaseIssueType.Name;
                    _configuration.ToolSettings.TestsRelationName = _configuration.Jira.TestsLinkName;
                    break;
                case JiraTcmSolution.Test:
                    _configuration.ToolSettings.TestsRelationName = "Tests";
                    break;
            }
        }

        /// <summary>
        /// Empty hook. Overrides can initialize services from the fully resolved settings.
        /// </summary>
        protected virtual void InitializeServices(SynchronizationContext context)
        {
        }

        /// <summary>
        /// BaseFolder must be resolved first, because GetLicenseFilePath, GetSourceFileFilter and
        /// GetSourceFileScope read _settings.BaseFolder. ResolveRemoteSettings runs before the pull
        /// checks, so GetBackSyncNewTestCases can see a test suite merged from a known remote.
        /// </summary>
        protected virtual void ResolveConfiguration(SynchronizationContext context)
        {
            _settings.BaseFolder = GetBaseFolder(_configuration);
            _settings.ConfiguredDefaultFeatureLanguage = GetDefaultFeatureLanguage(_configuration);
            _settings.LicenseFilePath = GetLicenseFilePath(_configuration);
            _settings.DisableStats = _configuration.ToolSettings.DisableStats;
            _settings.OutputLevel = _configuration.ToolSettings.OutputLevel;
            _settings.TagFilter = GetTagFilter(_configuration);
            // context.BddProject is passed as a delegate, so it is not read while the settings are
            // resolved.
            _settings.SourceFileFilter = GetSourceFileFilter(_configuration, context);
            _settings.IsDryRun = _configuration.ToolSettings.DryRun;
            _settings.TagScope = GetTagScope(_configuration);
            _settings.SourceFileScope = GetSourceFileScope(_configuration, context);

            ResolveRemoteSettings(context);

            _settings.WorkItemTypes = GetWorkItemTypes(_configuration);
            _settings.TestCaseTagPrefix = _configuration.Synchronization.TestCaseTagPrefix;
            _settings.DisableLocalChanges = _configuration.Synchronization.DisableLocalChanges;

            _settings.ForceSynchronizationLevel = GetForceSynchronizationLevel(_configuration);

            if (context.SyncAction == SyncAction.Pull)
            {
                // Runs before the pull-enabled check, so a configuration that enables scenario
                // creation with pull disabled fails with this method's message instead of the one
                // below.
                _settings.EnableCreatingScenariosForNewTestCases = GetBackSyncNewTestCases(_configuration);
                if (!_configuration.Synchronization.Pull.Enabled)
                {
                    throw new BelroDorException(@"In order to use the 'pull' command, the pull has to be enabled in the configuration ('synchronization/pull/enabled')");
                }

                if (_configuration.Synchronization.DisableLocalChanges)
                {
                    throw new BelroDorException(@"In order to use the 'pull' command, the local changes cannot be disabled in the configuration ('synchronization/disableLocalChanges') and the --disableLocalChanges switch cannot be used.");
                }
            }

            _settings.AutomationCondition = GetAutomationCondition(_configuration);
            _settings.StateCondition = GetStateCondition(_configuration);
            // Both create paths stay null unless their mode is Create. Otherwise they are
            // normalized against the project name parsed from the remote URL.
            _settings.AreaPathForCreate = GetAreaPathForCreate(_configuration);
            _settings.IterationPathForCreate = GetIterationPathForCreate(_configuration);
            _settings.WorkItemLinkPrefixes = GetWorkItemLinkPrefixes(_configuration);

            _settings.UseExpectedResultForThenSteps = _configuration.Synchronization.Format.UseExpectedResult;
            _settings.SynchronizeDataTableAsPlainText = _configuration.Synchronization.Format.SyncDataTableAsText;
            _settings.PrefixBackgroundSteps = _configuration.Synchronization.Format.PrefixBackgroundSteps;
            _settings.PrefixTitle = _configuration.Synchronization.Format.PrefixTitle;

            _settings.SpecFlowGeneratorFolder = _configuration.SpecFlow.SpecFlowGeneratorFolder;

            // Null when the branch-tag customization is disabled.
            _settings.BranchTagPrefix = GetCustomizationValue(_configuration.Customizations.BranchTag, bt => bt.Prefix);
           
            // When this customization is disabled, TagTransformation is not assigned and keeps
            // whatever value the settings already held.
            if (_configuration.Customizations.TagTextMapTransformation.Enabled)
            {
                _settings.TagTransformation = new TagTextMapTransformation(_configuration.Customizations.TagTextMapTransformation.TextMap);
            }

            _settings.IgnoredTestCaseTags = GetIgnoredTestCaseTags(_configuration);
            _settings.SupportedLocalTags = GetSupportedLocalTags(_configuration);
            _settings.ResetStateCondition = GetResetStateCondition(_configuration);
        }

        /// <summary>
        /// Merges known remotes, then derives the collection URL, project name, protocol, VSTS flag
        /// and PAT flag. A null context is accepted and handled like any action other than
        /// LicenseCheck, so credentials are resolved.
        /// </summary>
        public void ResolveRemoteSettings(SynchronizationContext context)
        {
            ResolveRemoteConfiguration(context);
            _settings.TfsCollectionUrl = GetTfsCollectionUrl(_configuration);
            _settings.TeamProjectName = GetProjectName(_configuration);
            _settings.SecurityProtocol = _configuration.Remote.SecurityProtocol;
            _settings.IsVsts = GetIsVsts(_configuration);
            _settings.IsPATAuthentication = GetIsPATAuthentication(_configuration);
            // A license check resolves neither user name nor password, so it never reaches the
            // interactive password prompt.
            if (context == null || context.SyncAction != SyncAction.LicenseCheck)
            {
                _settings.UserName = GetUserName(_configuration);
                _settings.Password = GetPassword(_configuration);
            }
        }

        /// <summary>
        /// Fills unset remote fields from every known remote whose project URL matches the remote's
        /// own. A URL ending in '*' matches as a prefix; any other must be equal under ordinal,
        /// case-sensitive comparison. Matches are applied longest URL first, and a field only takes
        /// a value while still null, so the most specific match wins and shorter ones only fill
        /// gaps.
        /// </summary>
        public void ResolveRemoteConfiguration(SynchronizationContext context)
        {
            if (_configuration.KnownRemotes.Count == 0)
            {
                return;
            }

            var matchingRemotes = new List<RemoteConfiguration>();
            // Known remotes with a blank project URL can never match, so they are skipped.
            foreach (
                var knownRemote in
                _configuration.KnownRemotes.Where(r => !string.IsNullOrWhiteSpace(r.GetCombinedProjectUrl())))
            {
                var knownRemoteUrl = knownRemote.GetCombinedProjectUrl();
                if (knownRemoteUrl.EndsWith("*"))
                {
                    var knownRemoteUrlPrefix = knownRemoteUrl.Substring(0, knownRemoteUrl.Length - 1);
                    // When the remote URL is null, the conditional call yields null, and null ==
                    // true is false, so nothing matches.
                    if (_configuration.Remote.GetCombinedProjectUrl()?.StartsWith(knownRemoteUrlPrefix) == true)
                    {
                        matchingRemotes.Add(knownRemote);
                    }
                }
                else if (knownRemoteUrl.Equals(_configuration.Remote.GetCombinedProjectUrl()))
                {
                    matchingRemotes.Add(knownRemote);
                }
            }

            if (!matchingRemotes.Any())
            {
                return;
            }

            // Captured before the merge, so telemetry can tell whether the credentials came from a
            // known remote.
            var hasCredentials = _configuration.Remote.AreCredentialsSpecified;
            matchingRemotes = matchingRemotes
                .OrderByDescending(r => r.GetCombinedProjectUrl().Length)
                .ToList();
            foreach (var remote in matchingRemotes)
            {
                // Context may be null here, because ResolveRemoteSettings permits it.
                context?.Tracer.LogVerbose($"  Considering remote configuration for '{remote.GetCombinedProjectUrl()}'...");
                _configuration.Remote.User = _configuration.Remote.User ?? remote.User;
                _configuration.Remote.Password = _configuration.Remote.Password ?? remote.Password;
                _configuration.Remote.SecurityProtocol = _configuration.Remote.SecurityProtocol ?? remote.SecurityProtocol;
                _configuration.Remote.IgnoreCertificateErrorsForThumbprint = _configuration.Remote.IgnoreCertificateErrorsForThumbprint ?? remote.IgnoreCertificateErrorsForThumbprint;
                _configuration.Remote.TestSuite = _configuration.Remote.TestSuite ?? remote.TestSuite;
            }

            // Tracked only when the merge supplied credentials that the remote section lacked.
            if (!hasCredentials && _configuration.Remote.AreCredentialsSpecified)
            {
                TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "conf_user");
            }
        }

        /// <summary>
        /// An explicit BaseFolder wins over the configuration's own folder. The result must be an
        /// existing directory, or resolution fails.
        /// </summary>
        private string GetBaseFolder(BelroDorConfiguration configuration)
        {
            string baseFolder = configuration.BaseFolder ?? configuration.ConfigurationBaseFolder;
            if (baseFolder == null)
                throw new BelroDorException("Unable to access base folder from configuration.");

            if (!Directory.Exists(baseFolder))
                throw new BelroDorConfigurationException("Unable to access directory '" + baseFolder + "'. Please make sure you specify a path for an existing directory for the '--baseFolder' option.");

            return baseFolder;
        }

        /// <summary>
        /// Without a configured path, the license file is expected in the base folder, so
        /// _settings.BaseFolder must already be set.
        /// </summary>
        private string GetLicenseFilePath(BelroDorConfiguration configuration)
        {
            if (configuration.ToolSettings.LicensePath == null)
                return Path.Combine(_settings.BaseFolder, "belrodor.lic");
            return configuration.ToolSettings.LicensePath;
        }

        private ITagExpression GetTagFilter(BelroDorConfiguration configuration)
        {
            return BelroDorTagExpressionParser.ParseExpressionOrNull(configuration.ToolSettings.TagFilter);
        }

        /// <summary>
        /// The filter is resolved relative to the base folder; the project is handed over as a
        /// delegate instead of being read here.
        /// </summary>
        private ISourceFileExpression GetSourceFileFilter(BelroDorConfiguration configuration, SynchronizationContext context)
        {
            return SourceFileExpressionParser.ParseExpressionOrNull(configuration.ToolSettings.SourceFileFilter, _settings.BaseFolder, () => context.BddProject);
        }

        private ITagExpression GetTagScope(BelroDorConfiguration configuration)
        {
            return BelroDorTagExpressionParser.ParseExpressionOrNull(configuration.Local.Tags);
        }

        /// <summary>
        /// The scope uses the plural parser because Local.SourceFiles holds several entries, while
        /// the filter above is a single expression.
        /// </summary>
        private ISourceFileExpression GetSourceFileScope(BelroDorConfiguration configuration, SynchronizationContext context)
        {
            return SourceFileExpressionParser.ParseExpressionsOrNull(configuration.Local.SourceFiles, _settings.BaseFolder, () => context.BddProject);
        }

        /// <summary>
        /// Null or empty means no default language and returns null. A name that CultureInfo
        /// rejects is rethrown, wrapped with the offending value.
        /// </summary>
        private CultureInfo GetDefaultFeatureLanguage(BelroDorConfiguration configuration)
        {
            if (string.IsNullOrEmpty(configuration.Local.DefaultFeatureLanguage))
                return null;

            try
            {
                return new CultureInfo(configuration.Local.DefaultFeatureLanguage);
            }
            catch (Exception ex)
            {
                throw new BelroDorException("Invalid default feature language: " + configuration.Local.DefaultFeatureLanguage, ex);
            }
        }

        /// <summary>
        /// Any parsing or Uri failure becomes a BelroDorException that names the combined URL; only
        /// the collection part is returned.
        /// </summary>
        private Uri GetTfsCollectionUrl(BelroDorConfiguration configuration)
        {
            AssertTfsProjectUrlSpecified(configuration);
            try
            {
                string tfsCollectionUrl, projectName;
                ParseTfsProjectUrl(configuration, out tfsCollectionUrl, out projectName);
                return new Uri(tfsCollectionUrl);
            }
            catch (Exception ex)
            {
                throw new BelroDorException("Invalid Azure DevOps project URL: " + configuration.Remote.GetCombinedProjectUrl(), ex);
            }
        }

        /// <summary>
        /// The message names the setting as 'remote/projectUrl', built with ToCamelCase.
        /// </summary>
        private void AssertTfsProjectUrlSpecified(BelroDorConfiguration configuration)
        {
            if (configuration.Remote.GetCombinedProjectUrl() == null)
                throw new BelroDorException("Azure DevOps project URL is not specified. Please set the config file value: '" + ToCamelCase("Remote") + "/" + ToCamelCase("ProjectUrl") + "'");
        }

        /// <summary>
        /// Unlike GetTfsCollectionUrl, a parse failure here does not throw; the method returns the
        /// literal '???'.
        /// </summary>
        private string GetProjectName(BelroDorConfiguration configuration)
        {
            AssertTfsProjectUrlSpecified(configuration);
            string projectName;
            try
            {
                string tfsCollectionUrl;
                ParseTfsProjectUrl(configuration, out tfsCollectionUrl, out projectName);
            }
            catch (Exception)
            {
                projectName = "???";
            }
            return projectName;
        }

        /// <summary>
        /// Asserts again, so every caller gets the 'not specified' message before any parsing is
        /// attempted.
        /// </summary>
        private void ParseTfsProjectUrl(BelroDorConfiguration configuration, out string tfsCollectionUrl, out string projectName)
        {
            AssertTfsProjectUrlSpecified(configuration);
            SharedBelroDorServices.ParseTfsProjectUrl(configuration.Remote.GetCombinedProjectUrl(), out tfsCollectionUrl, out projectName);
        }

        public bool GetIsPATAuthentication(BelroDorConfiguration configuration)
        {
            return AuthenticationServices.GetIsPATAuthentication(configuration.Remote.User, configuration.Remote.Password);
        }

        /// <summary>
        /// Environment variables are expanded, so a value such as %NAME% is replaced from the
        /// process environment.
        /// </summary>
        private string GetUserName(BelroDorConfiguration configuration)
        {
            if (configuration.Remote.User == null)
                return null;
            return Environment.ExpandEnvironmentVariables(configuration.Remote.User);
        }

        /// <summary>
        /// Returns null when no user is set, so a password without a user is ignored. With a user
        /// but no password, and PAT authentication not detected, it prompts and stores the answer
        /// in the configuration, so a later call does not prompt again.
        /// </summary>
        private string GetPassword(BelroDorConfiguration configuration)
        {
            if (configuration.Remote.User == null)
                return null;

            if (configuration.Remote.Password == null && !GetIsPATAuthentication(configuration))
            {
                TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "interact_cons_pw");
                configuration.Remote.Password = _passwordHelper.ReadPassword("Password for user '" + Environment.ExpandEnvironmentVariables(configuration.Remote.User) + "'");
            }
            // Reached with null when PAT authentication was detected without a password, or when
            // the prompt produced no value.
            if (configuration.Remote.Password == null)
                return null;

            var password = Environment.ExpandEnvironmentVariables(configuration.Remote.Password);
            // A difference after expansion means the password was taken from an environment
            // variable, which is tracked as its own authentication mode.
            if (password != configuration.Remote.Password)
            {
                TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "env");
            }

            return password;
        }

        /// <summary>
        /// Parses the collection URL again, so an invalid URL throws here as well. Hosts such as
        /// 'myorg.visualstudio.com' or 'dev.azure.com' match in any letter case.
        /// </summary>
        private bool GetIsVsts(BelroDorConfiguration configuration)
        {
            string hostName = GetTfsCollectionUrl(configuration).Host;
            return hostName.EndsWith(".visualstudio.com", StringComparison.InvariantCultureIgnoreCase)
                || hostName.Equals("dev.azure.com", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The defaults from the WorkItemTypes constructor are kept for any name the configuration
        /// leaves null, including names that the Jira mapping did not set.
        /// </summary>
        private WorkItemTypes GetWorkItemTypes(BelroDorConfiguration configuration)
        {
            var workItemTypes = new WorkItemTypes();
            workItemTypes.TestCase = configuration.ToolSettings.TestCaseWorkItemName ?? workItemTypes.TestCase;
            workItemTypes.TestSuite = configuration.ToolSettings.TestSuiteWorkItemName ?? workItemTypes.TestSuite;
            return workItemTypes;
        }

        /// <summary>
        /// ForceUpdateLevel counts only when ForceUpdate is on; otherwise the level is 0 whatever
        /// was configured.
        /// </summary>
        private int GetForceSynchronizationLevel(BelroDorConfiguration configuration)
        {
            return configuration.ToolSettings.ForceUpdate ? configuration.ToolSettings.ForceUpdateLevel : 0;
        }

        /// <summary>
        /// Requires both pull enabled and a remote test suite. The suite may come from a known
        /// remote, because the merge runs before this method is called.
        /// </summary>
        public bool GetBackSyncNewTestCases(BelroDorConfiguration configuration)
        {
            if (!configuration.Synchronization.Pull.EnableCreatingScenariosForNewTestCases)
                return false;

            if (!configuration.Synchronization.Pull.Enabled || configuration.Remote.TestSuite == null)
            {
                throw new BelroDorException("The 'enableCreatingScenariosForNewTestCases' option can only be used if both pulling is enabled and a test suite is specified in the 'remote' section.");
            }

            return true;
        }

        /// <summary>
        /// SkipForTags takes precedence: when it parses, the condition is its negation and
        /// Condition is ignored. For example, a skip expression matching manual scenarios yields a
        /// condition that holds for every scenario it does not match.
        /// </summary>
        private ITagExpression GetAutomationCondition(BelroDorConfiguration configuration)
        {
            return
                BelroDorTagExpressionParser.ParseExpressionOrNull(configuration.Synchronization.Automation.SkipForTags)?.
                    Negate() ??
                BelroDorTagExpressionParser.ParseExpressionOrNull(configuration.Synchronization.Automation.Condition);
        }

        private ITagExpression GetStateCondition(BelroDorConfiguration configuration)
        {
            return BelroDorTagExpressionParser.ParseExpressionOrNull(configuration.Synchronization.State.Condition);
        }

        private string GetAreaPathForCreate(BelroDorConfiguration configuration)
        {
            if (configuration.Synchronization.AreaPath.Mode != PathSyncMode.Create)
                return null;

            return NormalizePath(configuration.Synchronization.AreaPath.Value, configuration);
        }

        private string GetIterationPathForCreate(BelroDorConfiguration configuration)
        {
            if (configuration.Synchronization.IterationPath.Mode != PathSyncMode.Create)
                return null;

            return NormalizePath(configuration.Synchronization.IterationPath.Value, configuration);
        }

        /// <summary>
        /// Strips a leading project name, ignoring case, and ensures a leading backslash. For
        /// project 'Proj', 'Proj\Area\Sub' becomes '\Area\Sub', and 'Area' becomes '\Area'.
        /// </summary>
        private string NormalizePath(string path, BelroDorConfiguration configuration)
        {
            // In Create mode a missing path value is a hard error, not an empty path.
            if (path == null)
                throw new ArgumentNullException("path");

            var projectPath = GetProjectName(configuration);
            if (path.StartsWith(projectPath, StringComparison.CurrentCultureIgnoreCase))
            {
                path = path.Substring(projectPath.Length);
            }

            if (!path.StartsWith("\\"))
            {
                path = "\\" + path;
            }

            return path;
        }

        /// <summary>
        /// Builds one specification per distinct TagPrefix. When several links share a prefix, the
        /// first one supplies Relationship and LinkTemplate, so for links (A, r1), (B, r2), (A, r3)
        /// prefix A maps to r1.
        /// </summary>
        private WorkItemLinkSpecification[] GetWorkItemLinkPrefixes(BelroDorConfiguration configuration)
        {
            return configuration.Synchronization.Links.Select(l => l.TagPrefix).Distinct().Select(prefix =>
            {
                var link = configuration.Synchronization.Links.First(l => l.TagPrefix == prefix);
                return new WorkItemLinkSpecification
                {
                    Prefix = prefix,
                    Type = link.Relationship,
                    LinkTemplate = link.LinkTemplate
                };
            }).ToArray();
        }

        /// <summary>
        /// Returns null when the customization is disabled, otherwise the selected value. TValue is
        /// limited to reference types so that null can be returned.
        /// </summary>
        private TValue GetCustomizationValue<TCustomization, TValue>(TCustomization customizationConfig, Func<TCustomization, TValue> valueAccessor)
            where TCustomization : CustomizationsConfiguration.CustomizationConfiguration
            where TValue : class
        {
            if (!customizationConfig.Enabled)
                return null;

            return valueAccessor(customizationConfig);
        }

        private ITagExpression GetIgnoredTestCaseTags(BelroDorConfiguration configuration)
        {
            return
                BelroDorTagExpressionParser.ParseExpressionsOrNull(GetCustomizationValue(configuration.Customizations.IgnoreTestCaseTags,
                    c => c.Tags));
        }

        /// <summary>
        /// NotSupportedTags, when non-empty, takes precedence and yields the negation of those
        /// tags. Otherwise SupportedTags is parsed as given. When neither is set, or the
        /// customization is disabled, the result is null.
        /// </summary>
        private ITagExpression GetSupportedLocalTags(BelroDorConfiguration configuration)
        {
            var notSupportedTags = GetCustomizationValue(configuration.Customizations.IgnoreNotSupportedLocalTags,
                c => c.NotSupportedTags);
            if (notSupportedTags != null && notSupportedTags.Length > 0)
            {
                // supported tags: all but not supported
                return BelroDorTagExpressionParser.ParseExpressions(notSupportedTags, true).Negate();
            }

            var supportedTags = GetCustomizationValue(configuration.Customizations.IgnoreNotSupportedLocalTags,
                c => c.SupportedTags);
            if (supportedTags == null)
                return null;
            return
                BelroDorTagExpressionParser.ParseExpressions(supportedTags, false);
        }

        private ITagExpression GetResetStateCondition(BelroDorConfiguration configuration)
        {
            return BelroDorTagExpressionParser.ParseExpressionOrNull(GetCustomizationValue(configuration.Customizations.ResetTestCaseState, c => c.Condition));
        }

        /// <summary>
        /// Lowercases only the first character: 'ProjectUrl' becomes 'projectUrl'.
        /// </summary>
        private string ToCamelCase(string value)
        {
            return value[0].ToString().ToLowerInvariant() + value.Substring(1);
        }
    }
}

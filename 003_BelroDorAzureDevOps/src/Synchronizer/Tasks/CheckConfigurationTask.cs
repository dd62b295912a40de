/*
 * Validates the loaded configuration and copies its resolved values into the shared SyncSettings,
 * and in a few places back into the configuration object. Perform returns Skipped when there is no
 * configuration. Otherwise it checks the publish-test-results requirements and then calls
 * ResolveConfiguration, which calls ResolveRemoteSettings. ResolveRemoteSettings first merges
 * matching known-remote entries into the Remote section, then reads the URL and credentials.
 * Errors that EventTracker.IsNormalError accepts are traced and become a ConfigurationError result
 * instead of propagating. Some getters read settings written earlier in the same pass, so the
 * order of assignments in ResolveConfiguration matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.Gherkin.TagExpressions;
using BelroDor.AzureDevOps.Synchronizer.Shared;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(0)]
    public class CheckConfigurationTask : BelroDorTaskBase, ICheckConfigurationTask
    {
        /// <summary>
        /// This task writes into _settings and also changes _configuration in place: it fills
        /// Remote fields from known remotes, stores a prompted password and sets a fallback for
        /// PublishTestResults.TestSuite.
        /// </summary>
        protected readonly SyncSettings _settings;
        protected readonly BelroDorConfiguration _configuration;
        protected readonly IPasswordHelper _passwordHelper;

        public CheckConfigurationTask(SyncSettings settings, BelroDorConfiguration configuration, IPasswordHelper passwordHelper)
        {
            _settings = settings;
            _configuration = configuration;
            _passwordHelper = passwordHelper;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            // With no configuration nothing is validated, but the stats opt-out already present in
            // settings is still applied before skipping.
            if (_configuration.NullConfiguration)
            {
                if (_settings.DisableStats)
                    EventTracker.Disable();

                return TaskResult.Skipped;
            }

            try
            {
                context.Tracer.LogDebug("Configuration file(s) processed: ");
                foreach (var sourceFile in _configuration.SourceFiles)
                    context.Tracer.LogDebug("  " + sourceFile);

                // If this validation throws, nothing below runs, so settings.Configuration is
                // never assigned and the catch reports the failure.
                _configuration.CheckConfiguration();

                _settings.Configuration = _configuration;

                // These publish checks run before ResolveConfiguration, so a missing test
                // configuration or result file path fails before any remote URL parsing or
                // password prompt.
                if (context.SyncAction == SyncAction.PublishTestResults)
                {
                    if (_configuration.PublishTestResults.TestConfiguration == null)
                        throw new BelroDorConfigurationException(
                            "If not specified the '--testConfiguration' command line argument, 'testConfiguration' must be specified in 'publishTestResults' configuration. Invoke 'BelroDor4AzureDevOps help publish-test-results' to see the command line options.");
                    if (String.IsNullOrWhiteSpace(_configuration.PublishTestResults.TestResult.FilePath))
                        throw new BelroDorConfigurationException(
                            "If not specified the '--testResultFile' command line argument, 'filePath' must be specified in 'publishTestResults/testResult' configuration. Invoke 'BelroDor4AzureDevOps help publish-test-results' to see the command line options.");
                    // Merged here so that a TestSuite taken from a matching known remote satisfies
                    // the next check. ResolveConfiguration runs the merge again later. Because the
                    // merge only fills fields that are still null, the second pass leaves values
                    // set here unchanged.
                    ResolveRemoteConfiguration(context);
                    // The suite may come from Remote or PublishTestResults. No suite is needed
                    // when multi-suite publishing is enabled.
                    if (_configuration.Remote.TestSuite == null && _configuration.PublishTestResults.TestSuite == null && !_configuration.Customizations.MultiSuitePublishTestResults.Enabled)
                        throw new BelroDorConfigurationException(
                            "For publishing test results, 'testSuite' must be specified either in 'remote' or in 'publishTestResults' configuration. The test suite can also be specified using the '--testSuite' command line option.");
                    if (_configuration.Synchronization.Automation.Enabled && _configuration.Synchronization.Automation.TestExecutionStrategy == TestExecutionStrategy.None)
                        throw new BelroDorConfigurationException(
                            "For publishing test results, either the 'synchronization/automation/enabled' should be set to 'false' or the 'synchronization/automation/testExecutionStrategy' should NOT be set to 'none'.");
                }

                ResolveConfiguration(context);
                InitializeServices(context);
            }
            catch (Exception ex) when (EventTracker.IsNormalError(ex))
            {
                context.Tracer.TraceTaskStartMessage(this, "Verifying configuration...");
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.ConfigurationError;
            }

            // DisableStats was overwritten from ToolSettings in ResolveConfiguration, so on
            // success the configuration file's value decides whether stats are disabled.
            if (_settings.DisableStats)
                EventTracker.Disable();

            return TaskResult.Completed;
        }

        /// <summary>
        /// Extension point for subclasses. It runs inside the same try as validation, so its normal
        /// errors are also reported as configuration errors.
        /// </summary>
        protected virtual void InitializeServices(SynchronizationContext context)
        { }

        /// <summary>
        /// BaseFolder is set first because GetLicenseFilePath combines with it. Remote settings are
        /// resolved before the pull check, which reads the merged Remote.TestSuite.
        /// </summary>
        protected virtual void ResolveConfiguration(SynchronizationContext context)
        {
            _settings.BaseFolder = GetBaseFolder(_configuration);
            _settings.ConfiguredDefaultFeatureLanguage = GetDefaultFeatureLanguage(_configuration);
            _settings.LicenseFilePath = GetLicenseFilePath(_configuration);
            _settings.DisableStats = _configuration.ToolSettings.DisableStats;
            _settings.OutputLevel = _configuration.ToolSettings.OutputLevel;
            _settings.TagFilter = GetTagFilter(_configuration);
            _settings.ProjectFilePath = GetProjectFilePath(_configuration);
            _settings.TagScope = GetTagScope(_configuration);
            
            // Merges known remotes into Remote before reading the URL and credentials.
            // Remote.TestSuite used further down may therefore come from a known remote.
            ResolveRemoteSettings(context);

            _settings.TestCaseTagPrefix = _configuration.Synchronization.TestCaseTagPrefix;
            _settings.DisableLocalChanges = _configuration.Synchronization.DisableLocalChanges;
            _settings.ForceSynchronizationLevel = GetForceSynchronizationLevel(_configuration);
            if (context.SyncAction == SyncAction.Pull)
            {
                // For pull, the new-test-case option is validated before the pull-enabled and
                // local-changes checks, so its error is the one reported when several apply.
                _settings.EnableCreatingScenariosForNewTestCases = GetBackSyncNewTestCases(_configuration);
                if (!_configuration.Synchronization.Pull.Enabled)
                    throw new BelroDorException("In order to use the 'pull' command, the pull has to be enabled in the configuration ('synchronization/pull/enabled')");

                if (_configuration.Synchronization.DisableLocalChanges)
                    throw new BelroDorException("In order to use the 'pull' command, the local changes cannot be disabled in the configuration ('synchronization/disableLocalChanges') and the --disableLocalChanges switch cannot be used.");
            }
            _settings.SkipAutomationForTags = GetSkipAutomatonForTags(_configuration);
            _settings.ModifiedTestCaseState = _configuration.Synchronization.State.SetValueOnChangeTo;
            _settings.AreaPathForCreate = GetAreaPathForCreate(_configuration);
            _settings.IterationPathForCreate = GetIterationPathForCreate(_configuration);
            _settings.WorkItemLinkPrefixes = GetWorkItemLinkPrefixes(_configuration);
            _settings.UseExpectedResultForThenSteps = _configuration.Synchronization.Format.UseExpectedResult;
            _settings.SynchronizeDataTableAsPlainText = _configuration.Synchronization.Format.SyncDataTableAsText;
            _settings.PrefixBackgroundSteps = _configuration.Synchronization.Format.PrefixBackgroundSteps;
            _settings.PrefixTitle = _configuration.Synchronization.Format.PrefixTitle;
            _settings.SpecFlowGeneratorFolder = _configuration.SpecFlow.SpecFlowGeneratorFolder;
            // Stays null when the branch tag customization is disabled.
            _settings.BranchTagPrefix = GetCustomizationValue(_configuration.Customizations.BranchTag, bt => bt.Prefix);
            // When the customization is disabled, TagTransformation keeps whatever value it
            // already had.
            if (_configuration.Customizations.TagTextMapTransformation.Enabled)
                _settings.TagTransformation = new TagTextMapTransformation(_configuration.Customizations.TagTextMapTransformation.TextMap);

            // Falls back to the merged remote suite. This writes into the configuration object,
            // not into settings.
            if (_configuration.PublishTestResults.TestSuite == null)
                _configuration.PublishTestResults.TestSuite = _configuration.Remote.TestSuite;
        }

        /// <summary>
        /// Reading the collection URL throws when Remote.ProjectUrl is missing or cannot be parsed,
        /// and GetIsVsts parses it again. GetPassword may prompt through the password helper.
        /// </summary>
        public void ResolveRemoteSettings(SynchronizationContext context)
        {
            // remote should be resolved from known remotes if applicable
            ResolveRemoteConfiguration(context);

            _settings.TfsCollectionUrl = GetTfsCollectionUrl(_configuration);
            _settings.TeamProjectName = GetProjectName(_configuration);
            _settings.SecurityProtocol = _configuration.Remote.SecurityProtocol;
            _settings.IsVsts = GetIsVsts(_configuration);
            _settings.IsPATAuthentication = GetIsPATAuthentication(_configuration);
            _settings.UserName = GetUserName(_configuration);
            _settings.Password = GetPassword(_configuration);
        }

        public void ResolveRemoteConfiguration(SynchronizationContext context)
        {
            if (_configuration.KnownRemotes.Count == 0)
                return;

            var resolvedRemotes = new List<RemoteConfiguration>();
            foreach (var remoteConfiguration in _configuration.KnownRemotes.Where(r => !String.IsNullOrWhiteSpace(r.ProjectUrl)))
            {
                // The trailing '*' is dropped and the rest is used as a StartsWith prefix. A null
                // Remote.ProjectUrl never matches.
                if (remoteConfiguration.ProjectUrl.EndsWith("*"))
                {
                    var baseUrl = remoteConfiguration.ProjectUrl.Substring(0, remoteConfiguration.ProjectUrl.Length - 1);
                    if (_configuration.Remote.ProjectUrl?.StartsWith(baseUrl) == true)
                        resolvedRemotes.Add(remoteConfiguration);
                }
                else
                {
                    // The exact comparison is case-sensitive, so a URL that differs only in case
                    // is not merged.
                    if (remoteConfiguration.ProjectUrl.Equals(_configuration.Remote.ProjectUrl))
                        resolvedRemotes.Add(remoteConfiguration);
                }
            }

            if (resolvedRemotes.Any())
            {
                // Longest URL first. Each field is filled only while still null, so the most
                // specific match wins and shorter matches only fill gaps. Values already set in
                // Remote are never replaced.
                resolvedRemotes = resolvedRemotes
                                    .OrderByDescending(r => r.ProjectUrl.Length)
                                    .ToList();
                foreach (var resolvedRemote in resolvedRemotes)
                {
                    // If context is null, nothing is logged and the merge still proceeds.
                    context?.Tracer.LogDebug($"  Considering remote configuration for '{resolvedRemote.ProjectUrl}'...");
                    _configuration.Remote.User = _configuration.Remote.User ?? resolvedRemote.User;
                    _configuration.Remote.Password = _configuration.Remote.Password ?? resolvedRemote.Password;
                    _configuration.Remote.SecurityProtocol = _configuration.Remote.SecurityProtocol ?? resolvedRemote.SecurityProtocol;
                    _configuration.Remote.UseLegacyPublishApi = _configuration.Remote.UseLegacyPublishApi ?? resolvedRemote.UseLegacyPublishApi;
                    _configuration.Remote.TestSuite = _configuration.Remote.TestSuite ?? resolvedRemote.TestSuite;
                }
            }
        }

        private string GetBaseFolder(BelroDorConfiguration configuration)
        {
            // An explicit BaseFolder takes precedence over the configuration file's folder. A null
            // result and a missing directory throw different exception types.
            var baseFolder = configuration.BaseFolder ?? configuration.ConfigurationBaseFolder;
            if (baseFolder == null)
                throw new BelroDorException("Unable to access base folder from configuration.");

            if (!Directory.Exists(baseFolder))
                throw new BelroDorConfigurationException(
                    "Unable to access directory '" + baseFolder +
                    "'. Please make sure you specify a path for an existing directory for the '--baseFolder' option.");

            return baseFolder;
        }

        private string GetLicenseFilePath(BelroDorConfiguration configuration)
        {
            // The default is a fixed file name under _settings.BaseFolder, which must already be
            // set.
            if (configuration.ToolSettings.LicensePath == null)
                return Path.Combine(_settings.BaseFolder, "belrodor.lic");

            return configuration.ToolSettings.LicensePath;
        }

        private ITagExpression GetTagFilter(BelroDorConfiguration configuration)
        {
            return BelroDorTagExpressionParser.ParseExpressionOrNull(configuration.ToolSettings.TagFilter);
        }

        private string GetProjectFilePath(BelroDorConfiguration configuration)
        {
            // Only a File-type feature source yields a project path; every other source type gives
            // null.
            if (configuration.Local.FeatureFileSource.Type != SpecFlowProjectFeatureFileSourceType.File)
                return null;

            return configuration.Local.FeatureFileSource.FilePath;
        }

        private ITagExpression GetTagScope(BelroDorConfiguration configuration)
        {
            return BelroDorTagExpressionParser.ParseExpressionOrNull(configuration.Local.Tags);
        }

        private CultureInfo GetDefaultFeatureLanguage(BelroDorConfiguration configuration)
        {
            // A null or empty language gives null. An unknown culture name is rethrown with the
            // original exception as inner exception.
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
        /// Throws BelroDorException for both a missing and an unparsable URL, keeping the parse
        /// error as the inner exception.
        /// </summary>
        private Uri GetTfsCollectionUrl(BelroDorConfiguration configuration)
        {
            // Called outside the try, so a missing URL keeps its own message and is not wrapped as
            // an invalid URL.
            AssertTfsProjectUrlSpecified(configuration);
            try
            {
                ParseTfsProjectUrl(configuration, out var tfsCollectionUrl, out var projectName);
                return new Uri(tfsCollectionUrl);
            }
            catch (Exception ex)
            {
                throw new BelroDorException("Invalid Azure DevOps project URL: " + configuration.Remote.ProjectUrl, ex);
            }
        }

        private void AssertTfsProjectUrlSpecified(BelroDorConfiguration configuration)
        {
            if (configuration.Remote.ProjectUrl == null)
                throw new BelroDorException("Azure DevOps project URL is not specified. Please set the config file value: '" + ToCamelCase("Remote") + "/" + ToCamelCase("ProjectUrl") + "'");
        }

        /// <summary>
        /// Unlike GetTfsCollectionUrl, a URL that cannot be parsed gives the placeholder '???'
        /// instead of throwing. A missing URL still throws.
        /// </summary>
        private string GetProjectName(BelroDorConfiguration configuration)
        {
            AssertTfsProjectUrlSpecified(configuration);
            string projectName;
            try
            {
                ParseTfsProjectUrl(configuration, out _, out projectName);
            }
            catch (Exception)
            {
                projectName = "???";
            }
            return projectName;
        }

        private void ParseTfsProjectUrl(BelroDorConfiguration configuration, out string tfsCollectionUrl, out string projectName)
        {
            AssertTfsProjectUrlSpecified(configuration);
            SharedBelroDorServices.ParseTfsProjectUrl(configuration.Remote.ProjectUrl, out tfsCollectionUrl, out projectName);
        }

        public bool GetIsPATAuthentication(BelroDorConfiguration configuration)
        {
            // Token detection is a length rule applied after expanding environment variables: a
            // user or password of 40 or more characters counts. Example: User unset and a
            // 52-character Password gives true, and a 12-character password gives false.
            return (configuration.Remote.User != null && Environment.ExpandEnvironmentVariables(configuration.Remote.User).Length >= 40) ||
                (configuration.Remote.Password != null && Environment.ExpandEnvironmentVariables(configuration.Remote.Password).Length >= 40);
        }

        private string GetUserName(BelroDorConfiguration configuration)
        {
            if (configuration.Remote.User == null)
                return null;

            return Environment.ExpandEnvironmentVariables(configuration.Remote.User);
        }

        private string GetPassword(BelroDorConfiguration configuration)
        {
            // No password is resolved without a user, even if one is configured.
            if (configuration.Remote.User == null)
                return null;

            // With no password and no token-length value, the helper asks for one. The answer is
            // stored back into the configuration, so a later call does not prompt again unless the
            // helper returned null.
            if (configuration.Remote.Password == null && !GetIsPATAuthentication(configuration))
                configuration.Remote.Password = _passwordHelper.ReadPassword($"Password for user '{Environment.ExpandEnvironmentVariables(configuration.Remote.User)}'");

            if (configuration.Remote.Password == null)
                return null;

            return Environment.ExpandEnvironmentVariables(configuration.Remote.Password);
        }

        private bool GetIsVsts(BelroDorConfiguration configuration)
        {
            // A bad or missing URL throws through GetTfsCollectionUrl. The host match is
            // case-insensitive: a host ending in '.visualstudio.com' or equal to 'dev.azure.com'
            // sets IsVsts.
            var host = GetTfsCollectionUrl(configuration).Host;
            return host.EndsWith(".visualstudio.com", StringComparison.InvariantCultureIgnoreCase) ||
                   host.Equals("dev.azure.com", StringComparison.InvariantCultureIgnoreCase);
        }

        private int GetForceSynchronizationLevel(BelroDorConfiguration configuration)
        {
            // ForceUpdateLevel applies only when ForceUpdate is on; otherwise the level is 0.
            return configuration.ToolSettings.ForceUpdate
                ? configuration.ToolSettings.ForceUpdateLevel
                : 0;
        }

        public bool GetBackSyncNewTestCases(BelroDorConfiguration configuration)
        {
            // Returns false without further checks when the option is off. When it is on, pull
            // must be enabled and Remote.TestSuite, after known-remote merging, must be set, or
            // this throws.
            if (!configuration.Synchronization.Pull.EnableCreatingScenariosForNewTestCases)
                return false;

            if (!configuration.Synchronization.Pull.Enabled || configuration.Remote.TestSuite == null)
                throw new BelroDorException("The 'enableCreatingScenariosForNewTestCases' option can only be used if both pulling is enabled and a test suite is specified in the 'remote' section.");

            return true;
        }

        private ITagExpression GetSkipAutomatonForTags(BelroDorConfiguration configuration)
        {
            return BelroDorTagExpressionParser.ParseExpressionOrNull(configuration.Synchronization.Automation.SkipForTags);
        }

        private string GetAreaPathForCreate(BelroDorConfiguration configuration)
        {
            if (configuration.Synchronization.AreaPath.Mode != PathSyncMode.SetOnLink)
                return null;

            return NormalizePath(configuration.Synchronization.AreaPath.Value, configuration);
        }

        private string GetIterationPathForCreate(BelroDorConfiguration configuration)
        {
            if (configuration.Synchronization.IterationPath.Mode != PathSyncMode.SetOnLink)
                return null;

            return NormalizePath(configuration.Synchronization.IterationPath.Value, configuration);
        }

        /// <summary>
        /// Strips a leading team project name (case-insensitive, current culture) and ensures a
        /// leading backslash. Example: with project 'Proj', 'Proj\Area' becomes '\Area' and 'Area'
        /// also becomes '\Area'. A null path throws ArgumentNullException.
        /// </summary>
        private string NormalizePath(string path, BelroDorConfiguration configuration)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            var teamProjectName = GetProjectName(configuration);
            if (path.StartsWith(teamProjectName, StringComparison.CurrentCultureIgnoreCase))
                path = path.Substring(teamProjectName.Length);

            if (!path.StartsWith("\\"))
                path = "\\" + path;

            return path;
        }

        private WorkItemLinkSpecification[] GetWorkItemLinkPrefixes(BelroDorConfiguration configuration)
        {
            // One specification per distinct tag prefix. When several links share a prefix, the
            // relationship of the first listed link is used.
            return configuration.Synchronization.Links.Select(l => l.TagPrefix)
                                .Distinct()
                                .Select(prefix =>
                                {
                                    var link = configuration.Synchronization.Links.First(l => l.TagPrefix == prefix);
                                    return new WorkItemLinkSpecification
                                    {
                                        Prefix = prefix,
                                        Type = link.Relationship
                                    };
                                })
                                .ToArray();
        }

        private TValue GetCustomizationValue<TCustomization, TValue>(TCustomization customizationConfig, Func<TCustomization, TValue> valueAccessor)
            where TCustomization : CustomizationsConfiguration.CustomizationConfiguration
            where TValue : class
        {
            // A disabled customization gives null and the accessor is never invoked.
            if (!customizationConfig.Enabled)
                return null;

            return valueAccessor(customizationConfig);
        }

        private string ToCamelCase(string value)
        {
            // Throws on an empty string because of value[0]. It is only called with the two
            // literal names in the URL error message.
            return value[0].ToString().ToLowerInvariant() + value.Substring(1);
        }
    }
}

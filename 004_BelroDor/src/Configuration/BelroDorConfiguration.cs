/*
 * Holds the whole BelroDor setting tree and turns it into a checked configuration in the current
 * format. Callers set the properties and then call CheckConfiguration, or CheckPluginConfiguration
 * for the smaller plugin path. Both first replace null sections with empty ones so that later
 * steps can dereference them freely. CheckConfiguration then rejects files that need a newer major
 * version, rewrites obsolete settings into their replacements while appending to the shared
 * Warnings list, applies remote defaults and has each section validate itself. Problems that
 * cannot be migrated raise BelroDorConfigurationException and stop the check at the first one;
 * Reset empties the sections again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Configuration
{
    /// <summary>
    /// Configuration settings for BelroDor.
    /// </summary>
    public class BelroDorConfiguration
    {
        /// <summary>
        /// The characters, which are valid in configuration key, other than alphanumeric.
        /// </summary>
        public static readonly char[] ConfigurationKeyValidPunctuation = new[] { '.', '-', '_' };
        /// <summary>
        /// The minimum length for a configuration key.
        /// </summary>
        public const int ConfigurationKeyMinLength = 3;
        /// <summary>
        /// The maximum length for a configuration key.
        /// </summary>
        public const int ConfigurationKeyMaxLength = 80;
        /// <summary>
        /// The configuration key hint message displayed when validation fails.
        /// </summary>
        public static readonly string ConfigurationKeyHint = $"minimum {ConfigurationKeyMinLength}, maximum {ConfigurationKeyMaxLength} alphanumeric, '.', '-' or '_' characters";

        /// <summary>
        /// Indicates whether this is a null-configuration.
        /// </summary>
        public bool NullConfiguration { get; set; } = false;

        /// <summary>
        /// List of source file names from which the configuration has been loaded.
        /// </summary>
        public List<string> SourceFiles { get; set; } = new List<string>();

        /// <summary>
        /// The source file last loaded in the case of a multi-level, hierarchical configuration.
        /// </summary>
        public string MainSourceFile => SourceFiles.LastOrDefault();

        /// <summary>
        /// The <see cref="BelroDorProduct">product</see> which should be used with this configuration file.
        /// </summary>
        public BelroDorProduct Product { get; set; } = BelroDorProduct.BelroDorForAzureDevOps;

        /// <summary>
        /// List of warnings during loading and verifying the configuration file.
        /// </summary>
        public List<ConfigurationWarning> Warnings { get; set; } = new List<ConfigurationWarning>();

        /// <summary>
        /// The base folder path which should be used to resolve any specified relative file or folder paths.
        /// </summary>
        public string BaseFolder { get; set; }

        /// <summary>
        /// Specifies the base folder of the location of the current configuration file.
        /// </summary>
        public string ConfigurationBaseFolder { get; set; }

        /// <summary>
        /// The options used for loading the configuration.
        /// </summary>
        public BelroDorConfigurationLoadingOptions LoadingOptions { get; set; }

        /// <summary>
        /// The version of BelroDor tooling should be used with this configuration file.
        /// </summary>
        public Version CompatibilityVersion { get; set; }

        /// <summary>
        /// The configuration settings for the BelroDor tool.
        /// </summary>
        public ToolSettingsConfiguration ToolSettings { get; set; } =
            new ToolSettingsConfiguration();

        /// <summary>
        /// The configuration key.
        /// </summary>
        public string ConfigurationKey { get; set; }

        /// <summary>
        /// The configuration settings for the local Feature files project.
        /// </summary>
        public LocalConfiguration Local { get; set; } =
            new LocalConfiguration();

        /// <summary>
        /// The configuration settings for the Reqnroll projects.
        /// </summary>
        public ReqnrollConfiguration Reqnroll { get; set; }

        /// <summary>
        /// The configuration settings for the known alternative remotes (e.g. stage or prod).
        /// </summary>
        public List<KnownRemoteConfiguration> KnownRemotes { get; set; } =
            new List<KnownRemoteConfiguration>();

        /// <summary>
        /// The configuration settings for the connection to the remote ALM provider.
        /// </summary>
        public RemoteConfiguration Remote { get; set; } =
            new RemoteConfiguration();

        /// <summary>
        /// The configuration settings for the Jira projects.
        /// </summary>
        public JiraConfiguration Jira { get; set; }

        /// <summary>
        /// The configuration settings for the synchronization.
        /// </summary>
        public SynchronizationConfiguration Synchronization { get; set; } =
            new SynchronizationConfiguration();

        /// <summary>
        /// The configuration settings for the hierarchies in ALM.
        /// </summary>
        public HierarchiesConfiguration Hierarchies { get; set; } =
            new HierarchiesConfiguration();

        /// <summary>
        /// The configuration settings for publishing test results.
        /// </summary>
        public PublishTestResultsConfiguration PublishTestResults { get; set; } =
            new PublishTestResultsConfiguration();

        /// <summary>
        /// The configuration settings for the SpecFlow projects.
        /// </summary>
        public SpecFlowConfiguration SpecFlow { get; set; } =
            new SpecFlowConfiguration();

        /// <summary>
        /// The customizations settings.
        /// </summary>
        public CustomizationsConfiguration Customizations { get; set; } =
            new CustomizationsConfiguration();

        /// <summary>
        /// The configuration settings for re-linking.
        /// </summary>
        public ReLinkConfiguration ReLink { get; set; } =
            new ReLinkConfiguration();

        /// <summary>
        /// Fills every section, list and the warning list with a fresh empty instance, but only
        /// where the property is currently null; values already present are kept. Reqnroll is never
        /// filled here and Jira only for the Jira product, which is why the check path treats these
        /// two with a null-conditional call or a product condition.
        /// </summary>
        private void FixEmptyContainers()
        {
            // The null-coalescing assignment covers properties that were explicitly set to null
            // after construction, since the initializers alone only cover a freshly created
            // object.
            ToolSettings ??= new ToolSettingsConfiguration();
            Local ??= new LocalConfiguration();
            Remote ??= new RemoteConfiguration();
            KnownRemotes ??= new List<KnownRemoteConfiguration>();
            Synchronization ??= new SynchronizationConfiguration();
            Hierarchies ??= new HierarchiesConfiguration();
            PublishTestResults ??= new PublishTestResultsConfiguration();
            SpecFlow ??= new SpecFlowConfiguration();
            Customizations ??= new CustomizationsConfiguration();
            ReLink ??= new ReLinkConfiguration();
            Warnings ??= new List<ConfigurationWarning>();
            // For products other than Jira the Jira section may stay null; CheckConfiguration only
            // touches it under this same product condition.
            if (Product == BelroDorProduct.BelroDorForJira)
            {
                Jira ??= new JiraConfiguration();
            }
        }

        /// <summary>
        /// Unlike FixEmptyContainers, this overwrites non-null sections too, so nothing from a
        /// previous load survives in them, including SourceFiles and Warnings. Scalar settings such
        /// as Product, ConfigurationKey, CompatibilityVersion, BaseFolder, ConfigurationBaseFolder,
        /// LoadingOptions and NullConfiguration keep their current values.
        /// </summary>
        internal void Reset()
        {
            ToolSettings = new ToolSettingsConfiguration();
            Local = new LocalConfiguration();
            Remote = new RemoteConfiguration();
            KnownRemotes = new List<KnownRemoteConfiguration>();
            Synchronization = new SynchronizationConfiguration();
            Hierarchies = new HierarchiesConfiguration();
            PublishTestResults = new PublishTestResultsConfiguration();
            SpecFlow = new SpecFlowConfiguration();
            // Reqnroll and Jira go back to null rather than to empty objects, matching their
            // property declarations, which have no initializer.
            Reqnroll = null;
            Customizations = new CustomizationsConfiguration();
            ReLink = new ReLinkConfiguration();
            Jira = null;
            Warnings = new List<ConfigurationWarning>();
            // Clearing SourceFiles also makes MainSourceFile return null until a new file is
            // recorded.
            SourceFiles = new List<string>();
        }

        /// <summary>
        /// Checks the plugin configuration for plugin execution.
        /// </summary>
        public void CheckPluginConfiguration(BelroDorConfigurationLoader.IFileSystemActions fileSystemActions)
        {
            // Only the container fill and the tool settings check run on this path; no legacy
            // migration, version check or validation of the other sections takes place.
            FixEmptyContainers();
            ToolSettings.CheckPluginConfiguration(fileSystemActions);
        }

        /// <summary>
        /// Checks the entire configuration.
        /// </summary>
        public void CheckConfiguration(BelroDorConfigurationLoader.IFileSystemActions fileSystemActions)
        {
            // Null sections are filled first because every later step dereferences them without
            // null checks.
            FixEmptyContainers();
            // A null CompatibilityVersion makes the lifted comparison false, so no version passes
            // the check. Example: version 6.1 has Major 6 > 5 and throws, naming v6 in the
            // message; 5.3 and 4.0 pass.
            if (CompatibilityVersion?.Major > 5)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.ConfigForNewerVersion, $"The configuration file requires a newer version of BelroDor. Please use BelroDor v{CompatibilityVersion.Major} for this configuration.");
            }
            // Migration runs before defaults and section checks so that the sections validate the
            // rewritten values. Convertible obsolete settings only add warnings, while
            // unconvertible ones throw here before any section is checked.
            FixSettingsForBackwardsCompatibility();
            // Defaults are chosen from CompatibilityVersion, which may still be null at this
            // point.
            Remote.SetDefaults(CompatibilityVersion);
            // Sections are checked in this fixed order. Those given Warnings can append to the
            // shared list, and a throw from any of them skips every check after it.
            ToolSettings.CheckConfiguration(fileSystemActions);
            Local.CheckConfiguration(Warnings, fileSystemActions);
            Remote.CheckConfiguration(Warnings);
            KnownRemotes.ForEach(r => r.CheckConfiguration(Warnings));
            // The file-system actions are passed only to the tool settings, local and
            // synchronization checks.
            Synchronization.CheckConfiguration(Warnings, fileSystemActions);
            Hierarchies.CheckConfiguration(Warnings);
            PublishTestResults.CheckConfiguration(Warnings);
            SpecFlow.CheckConfiguration();
            // Reqnroll has no default instance and is not filled by FixEmptyContainers, so it is
            // checked only when it is configured.
            Reqnroll?.CheckConfiguration();
            Customizations.CheckConfiguration(Warnings);
            ReLink.CheckConfiguration();
            // Jira is non-null here because FixEmptyContainers created it under the same product
            // condition.
            if (Product == BelroDorProduct.BelroDorForJira)
            {
                Jira.CheckConfiguration();
            }
            // An absent or empty key is allowed at this point. The key's format is validated only
            // when one is given, and the scope checks below decide whether a key is required.
            if (!string.IsNullOrEmpty(ConfigurationKey))
            {
                CheckConfigurationKey(ConfigurationKey);
            }
            // Both ManagedQuery and Tag scopes require a key. The comparison is an exact,
            // case-sensitive string match on the scope type as it stands after migration and
            // defaults.
            if (Remote.Scope.Type == "ManagedQuery" && string.IsNullOrEmpty(ConfigurationKey))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.ManagedQueryScopeWithoutConfigurationKey, $"In order to use managed query scope, the 'configurationKey' setting must be set to a value that uniquely identifies the configuration within the Azure DevOps project.");
            }
            if (Remote.Scope.Type == "Tag" && string.IsNullOrEmpty(ConfigurationKey))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.TagScopeWithoutConfigurationKey, $"In order to use tag scope, the 'configurationKey' setting must be set to a value that uniquely identifies the configuration within the Azure DevOps project.");
            }
        }

        /// <summary>
        /// Checks whether the specified configuration key is a valid configuration key 
        /// </summary>
        public static void CheckConfigurationKey(string configurationKey)
        {
            // Characters are checked before length, so a short key with a space reports invalid
            // characters rather than a length error. char.IsLetterOrDigit accepts any Unicode
            // letter or digit, not only ASCII. Example: "web-app.v2" passes all three checks, "ab"
            // fails the minimum length of 3, and "my key" fails here on the space.
            if (!configurationKey.All(c => char.IsLetterOrDigit(c) || ConfigurationKeyValidPunctuation.Contains(c)))
            {
                // All three failures share the ConfigurationKeyInvalid code and differ only in the
                // message prefix.
                throw new BelroDorConfigurationException(
                    ConfigErrorCode.ConfigurationKeyInvalid,
                    $"Invalid characters. Setting 'configurationKey' must be of {ConfigurationKeyHint}.");
            }
            // Both bounds are inclusive: lengths 3 and 80 pass, while 2 and 81 throw.
            if (configurationKey.Length < ConfigurationKeyMinLength)
            {
                throw new BelroDorConfigurationException(
                    ConfigErrorCode.ConfigurationKeyInvalid,
                    $"Value too short. Setting 'configurationKey' must be of {ConfigurationKeyHint}.");
            }
            if (configurationKey.Length > ConfigurationKeyMaxLength)
            {
                throw new BelroDorConfigurationException(
                    ConfigErrorCode.ConfigurationKeyInvalid,
                    $"Value too long. Setting 'configurationKey' must be of {ConfigurationKeyHint}.");
            }
        }

        /// <summary>
        /// Rewrites obsolete settings in place into their current locations, adding a warning for
        /// each migration. It throws for obsolete settings with no automatic conversion, or where
        /// the old and new forms are both used. The blocks run in sequence and later ones see the
        /// results of earlier ones; for example the remote test suite is normalized before it is
        /// moved into the scope.
        /// </summary>
        private void FixSettingsForBackwardsCompatibility()
        {
            // Only an enabled legacy suite setting with a non-null list is converted; a disabled
            // one is left untouched and adds no warning.
            if (Customizations.AddTestCasesToSuites?.Enabled == true &&
                Customizations.AddTestCasesToSuites.TestSuites is not null)
            {
                // First pass: each suite with a numeric plan id gets a '#' reference. Example:
                // TestPlanId 17 becomes TestPlan "#17", unless a TestPlan was already set, in
                // which case the id is simply dropped.
                foreach (var ts in Customizations.AddTestCasesToSuites.TestSuites.Where(ts => ts.TestPlanId.HasValue))
                {
                    if (ts.TestPlan is null)
                    {
                        ts.TestPlan = $"#{ts.TestPlanId}";
                    }
                    // Clearing the id means the legacy test-suite fix, which the hierarchy loop
                    // further down applies, adds no second plan-id warning for these suites.
                    ts.TestPlanId = null;
                }
                // Second pass: each suite is paired with its zero-based index to build one Single
                // hierarchy. The name uses the one-based position, so the third suite becomes
                // "AddTestCasesToSuites #3".
                foreach (var (oldTestSuite, i) in Customizations.AddTestCasesToSuites.TestSuites.Select((value, i) => (value, i)))
                {
                    // A suite without its own plan inherits the plan of the parent setting; if
                    // both are unset the node gets a null plan.
                    var testPlan = oldTestSuite.TestPlan ?? Customizations.AddTestCasesToSuites.TestPlan;
                    var node = new HierarchyConfiguration.NodeConfiguration
                    {
                        TestPlan = testPlan,
                        Id = oldTestSuite.Id,
                        TitleSearch = oldTestSuite.TitleSearch,
                        Path = oldTestSuite.Path,
                    };
                    // The generated hierarchies ignore additional nodes and carry over the suite's
                    // condition. They are appended after any hierarchies already configured and
                    // then pass through the legacy test-suite loop below.
                    Hierarchies.Add(new HierarchyConfiguration
                    {
                        Name = $"AddTestCasesToSuites #{i + 1}",
                        Type = "Single",
                        OnAdditionalNodes = HierarchyOnAdditionalNodesHandling.Ignore,
                        Condition = oldTestSuite.Condition,
                        Node = node,
                    });
                }
                // Replacing the setting with a new instance discards the converted suites from it,
                // leaving the hierarchies as their only holder.
                Customizations.AddTestCasesToSuites = new CustomizationsConfiguration.AddTestCasesToSuitesConfiguration();
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigCustomizationsAddTestCasesToSuitesObsolete,
                        "The 'customizations/addTestCasesToSuites' setting has been replaced by 'hierarchies'. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            // Only an enabled legacy field-update setting with a non-null update list is
            // converted.
            if (Customizations.CustomFieldUpdates?.Enabled == true &&
                Customizations.CustomFieldUpdates.Updates is not null)
            {
                foreach (var oldFieldUpdate in Customizations.CustomFieldUpdates.Updates)
                {
                    // Keys already present under synchronization field updates win. An old entry
                    // is copied only when its key is new, and it is always given the Always update
                    // event.
                    if (!Synchronization.FieldUpdates.ContainsKey(oldFieldUpdate.Key))
                    {
                        Synchronization.FieldUpdates.Add(
                            oldFieldUpdate.Key,
                            new FieldUpdateValueConfiguration
                            {
                                Value = oldFieldUpdate.Value,
                                Update = FieldUpdateEvent.Always,
                            });
                    }
                }
                // One warning is added for the whole block, however many entries were copied or
                // skipped.
                Customizations.CustomFieldUpdates = new CustomizationsConfiguration.CustomFieldUpdatesConfiguration();
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigCustomizationsCustomFieldUpdatesObsolete,
                        "The 'customizations/customFieldUpdates' setting has been replaced by 'synchronization/fieldUpdates'. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            // Each suite of the multi-suite publish setting first goes through the shared legacy
            // fix. Then the parent-level TestPlanId is converted in the same way: it becomes "#id"
            // only when TestPlan is unset, and it is cleared in both cases.
            if (Customizations.MultiSuitePublishTestResults?.Enabled == true)
            {
                foreach (var multiTestSuite in Customizations.MultiSuitePublishTestResults.Suites)
                {
                    FixLegacyTestSuiteConfiguration(multiTestSuite);
                }
                if (Customizations.MultiSuitePublishTestResults.TestPlanId.HasValue)
                {
                    var testPlanId = Customizations.MultiSuitePublishTestResults.TestPlanId.Value;
                    Customizations.MultiSuitePublishTestResults.TestPlan ??= $"#{testPlanId}";
                    Customizations.MultiSuitePublishTestResults.TestPlanId = null;
                    // The warning repeats the old id so that its location in the file can be
                    // found, e.g. testPlanId 9 suggests '#9'.
                    Warnings.Add(new ConfigurationWarning(
                        ConfigurationWarningCode.ConfigTestPlanIdObsolete,
                        $"The 'testPlanId' setting at \"testPlanId\": \"{testPlanId}\" has been replaced by 'testPlan', you can use id in the 'testPlan' setting as '#{testPlanId}'. The old configuration setting has been deprecated and will be removed in a future release. {"Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."}"));
                }
            }
            // Single suite references in publish, remote and each hierarchy's root and node all
            // get the same plan-id and name conversion.
            if (PublishTestResults.TestSuite != null)
            {
                FixLegacyTestSuiteConfiguration(PublishTestResults.TestSuite);
            }
            if (Remote.TestSuite != null)
            {
                FixLegacyTestSuiteConfiguration(Remote.TestSuite);
            }
            // The helper ignores null, so hierarchies without a root or node pass through this
            // loop unchanged.
            foreach (var h in Hierarchies)
            {
                FixLegacyTestSuiteConfiguration(h.Root);
                FixLegacyTestSuiteConfiguration(h.Node);
            }
            // This runs after the remote suite was normalized above, so the scope receives the
            // converted plan and title search. The suite becomes the scope only when no scope type
            // was chosen; otherwise the old value is dropped and only the warning remains.
            if (Remote.TestSuite != null)
            {
                if (Remote.Scope.IsType("Unspecified"))
                {
                    Remote.Scope.Type = "TestSuite";
                    Remote.Scope.TestSuite = Remote.TestSuite;
                }
                Remote.TestSuite = null;
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigRemoteTestSuiteObsolete,
                    "The 'remote/testSuite' setting has been moved to 'remote/scope/testSuite'. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            // Both retired methods, 'forceOverride' and 'ignore', become 'overwrite', checked
            // separately for push and pull. Each match adds its own warning, so ForceOverride on
            // both sides yields two warnings.
            if (Synchronization.Push.ConflictResolution == ConflictResolutionMethod.ForceOverride)
            {
                Synchronization.Push.ConflictResolution = ConflictResolutionMethod.Overwrite;
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigConflictResolutionForceOverrideObsolete,
                    "The 'forceOverride' conflict resolution method has been replaced with 'overwrite'. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            if (Synchronization.Pull.ConflictResolution == ConflictResolutionMethod.ForceOverride)
            {
                Synchronization.Pull.ConflictResolution = ConflictResolutionMethod.Overwrite;
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigConflictResolutionForceOverrideObsolete,
                    "The 'forceOverride' conflict resolution method has been replaced with 'overwrite'. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            // These checks come after the ForceOverride rewrites, and those rewrites produce
            // Overwrite, so a value is never reported under both names.
            if (Synchronization.Push.ConflictResolution == ConflictResolutionMethod.Ignore)
            {
                Synchronization.Push.ConflictResolution = ConflictResolutionMethod.Overwrite;
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigConflictResolutionIgnoreObsolete,
                    "The 'ignore' conflict resolution method has been replaced with 'overwrite'. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            if (Synchronization.Pull.ConflictResolution == ConflictResolutionMethod.Ignore)
            {
                Synchronization.Pull.ConflictResolution = ConflictResolutionMethod.Overwrite;
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigConflictResolutionIgnoreObsolete,
                    "The 'ignore' conflict resolution method has been replaced with 'overwrite'. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            // Legacy file entries become sources only if no sources are configured. When both are
            // present the sources win and the files only cause a warning. The files list itself is
            // not cleared.
            if (PublishTestResults.TestResult.Files != null && PublishTestResults.TestResult.Files.Any())
            {
                // A null source list is created here so that the count check and the additions
                // below can use it.
                PublishTestResults.TestResult.Sources ??= new List<TestResultSource>();
                if (PublishTestResults.TestResult.Sources.Count == 0)
                {
                    foreach (var file in PublishTestResults.TestResult.Files)
                    {
                        PublishTestResults.TestResult.Sources.Add(new TestResultSource { Value = file });
                    }
                }
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigPublishTestResultsTestResultFilesObsolete,
                    "The 'publishTestResults/testResult/files' setting has been moved to 'publishTestResults/testResult/sources'. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            if (!string.IsNullOrEmpty(PublishTestResults.TestResult.FilePath))
            {
                // The legacy file path is added only while the source list is still empty, so it
                // does not stack on top of files migrated just above.
                if (PublishTestResults.TestResult.Sources.Count == 0)
                {
                    PublishTestResults.TestResult.Sources.Add(new TestResultSource { Value = PublishTestResults.TestResult.FilePath });
                }
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigPublishTestResultsTestResultFilesObsolete,
                    "The 'publishTestResults/testResult/filePath' setting has been moved to 'publishTestResults/testResult/sources'. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            // The legacy format is applied only while ResultFormat still holds the value "Trx
            // (default)", so an explicitly chosen result format takes precedence. The warning is
            // added in either case.
            if (!string.IsNullOrEmpty(PublishTestResults.TestResult.FileFormat))
            {
                if (PublishTestResults.TestResult.ResultFormat == "Trx (default)")
                {
                    PublishTestResults.TestResult.ResultFormat = PublishTestResults.TestResult.FileFormat;
                }
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigPublishTestResultsTestResultFilesObsolete,
                    "The 'publishTestResults/testResult/fileFormat' setting has been moved to 'publishTestResults/testResult/resultFormat'. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            // This setting has no replacement and no effect; only a warning is recorded and the
            // value stays as it is.
            if (ToolSettings.DoNotSynchronizeAutomationUnlessEnabled.HasValue)
            {
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigDoNotSynchronizeAutomationUnlessEnabledObsolete,
                    "The 'toolSettings/doNotSynchronizeAutomationUnlessEnabled' is deprecated, because from BelroDor v5, the automation settings are only synchronized when the 'synchronization/automation/enabled' option is set to 'true'. The setting is ignored. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            if (Local.Tags != null)
            {
                // Tags fill Condition only when Condition is unset. Tags are then cleared, so an
                // explicit condition wins and the old tags are discarded.
                Local.Condition ??= Local.Tags;
                Local.Tags = null;
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigLocalTagsObsolete,
                    "The 'local/tags' setting has been renamed to 'local/condition'. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            // The old language is copied only into an empty document language, and the old value
            // itself is kept.
            if (!string.IsNullOrEmpty(Local.DefaultFeatureLanguage))
            {
                if (string.IsNullOrEmpty(Local.DefaultDocumentLanguage))
                {
                    Local.DefaultDocumentLanguage = Local.DefaultFeatureLanguage;
                }
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigLocalDefaultFeatureLanguageObsolete,
                    "The 'local/defaultFeatureLanguage' setting has been renamed to 'local/defaultDocumentLanguage'. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            if (Synchronization.Pull.EnableCreatingScenariosForNewTestCases != null)
            {
                // Unlike the other renames, the old value overrides the new setting whenever it is
                // present. It is not cleared, so each run of this method repeats the warning.
                Synchronization.Pull.EnableCreatingNewLocalTestCases = Synchronization.Pull.EnableCreatingScenariosForNewTestCases.Value;
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigEnableCreatingScenariosForNewTestCasesObsolete,
                    "The 'synchronization/pull/enableCreatingScenariosForNewTestCases' setting has been renamed to 'synchronization/pull/enableCreatingNewLocalTestCases'. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
            // This runs only for an enabled requirement synchronization with at least one
            // requirement.
            if (Customizations.RequirementSynchronization?.Enabled == true && Customizations.RequirementSynchronization.Requirements.Any())
            {
                // Each requirement whose linkOnChange still uses the singular form is converted
                // into one entry of the links collection. Using both forms on the same requirement
                // throws instead of merging them.
                foreach (var req in Customizations.RequirementSynchronization.Requirements.Where(r => r.LinkOnChange.ObsoleteUsage).Select(r => r.LinkOnChange))
                {
                    if (req.Links.Any())
                    {
                        throw new BelroDorConfigurationException(ConfigErrorCode.RequirementsLinkOnChangeMixedUsage, $"If the configuration setting 'customizations/requirementSynchronization/requirements[]/linkOnChange/links' has been specified, the obsolete, singular setting cannot be used.");
                    }
                    req.Links.Add(new CustomizationsConfiguration.LinkOnChangeLinkConfiguration
                    {
                        LinkTemplate = req.LinkTemplate,
                        Relationship = req.Relationship,
                        TargetType = req.TargetType,
                        TargetId = req.TargetId,
                    });
                    // After copying, the singular fields are cleared so that only the links
                    // collection carries the link, and the link-on-change is switched on.
                    req.LinkTemplate = null;
                    req.Relationship = null;
                    req.TargetType = null;
                    req.TargetId = null;
                    req.Enabled = true;
                    Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigRequirementsSingularLinkOnChangeObsolete,
                        "The singular settings of 'customizations/requirementSynchronization/requirements[]/linkOnChange' have been replaced by the 'links' collection. The old configuration settings have been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
                }
                // Each requirement with the old source name gets the new name and adds its own
                // warning, so three such requirements give three warnings.
                foreach (var req in Customizations.RequirementSynchronization.Requirements.Where(r => r.Source == "TestCaseContainer"))
                {
                    req.Source = "Feature";
                    Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigRequirementsTestCaseContainerSourceRenamed,
                        "The 'TestCaseContainer' source setting in 'customizations/requirementSynchronization/requirements[]' have been renamed to 'Feature'. The old configuration settings have been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
                }
            }
            // Enabling both the old and new title-sync settings is rejected. Otherwise the new
            // property is pointed at the same object as the old one, and the separator check near
            // the end inspects it.
            if (Customizations.SynchronizeLinkedArtifactTitles?.Enabled == true)
            {
                if (Customizations.SynchronizeLinkedResourceTitles?.Enabled == true)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.SynchronizeLinkedResourceTitlesMixedUsage, $"If the configuration setting 'customizations/synchronizeLinkedResourceTitles' has been specified, the obsolete, 'customizations/synchronizeLinkedArtifactTitles' setting cannot be used.");
                }
                Customizations.SynchronizeLinkedResourceTitles = Customizations.SynchronizeLinkedArtifactTitles;
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigEnableCreatingScenariosForNewTestCasesObsolete,
                    "The 'customizations/synchronizeLinkedArtifactTitles' setting has been renamed to 'customizations/synchronizeLinkedResourceTitles'. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }

            // From here on come hard errors for settings with no automatic conversion, and the
            // first one found throws. Warnings added earlier stay in the list, but the
            // configuration is not accepted.
            if (Local.IsType("Folder") && !string.IsNullOrWhiteSpace(Local.ProjectFilePath))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.LocalBothFolderAndProjectFileSpecified, $"'projectFilePath' cannot be specified when project type is 'folder'. Use 'folder' instead. If the 'projectFilePath' setting is specified in a parent configuration file, set it to 'null' in the configuration file where you override the 'local' setting.");
            }

            // Both SpecFlow code-behind settings throw whenever they are set at all, whatever
            // their value.
            if (!string.IsNullOrEmpty(SpecFlow.SpecFlowGeneratorFolder))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.Deprecated, $"'specFlow/specFlowGeneratorFolder' is deprecated and cannot be used. The support for invoking SpecFlow v2 code-behind generator has been discontinued.");
            }
            if (SpecFlow.GenerateFeatureFileCodeBehinds.HasValue)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.Deprecated, $"'specFlow/generateFeatureFileCodeBehinds' is deprecated and cannot be used. The support for invoking SpecFlow v2 code-behind generator has been discontinued.");
            }
            // Any value, true or false, for the old flag is rejected because only HasValue is
            // tested.
            if (PublishTestResults.IgnoreNotExecutedTests.HasValue)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.Deprecated, $"The 'publishTestResults/ignoreNotExecutedTests' setting has been replaced by 'publishTestResults/includeNotExecutedTests'. The non-executed tests are now ignored by default. The old configuration setting has been deprecated and cannot be used. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually.");
            }
            // A present featureFileSource object throws even if all of its fields are empty.
            if (Local.FeatureFileSource != null)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.Deprecated, $"The configuration settings 'local/featureFileSource/type', 'local/featureFileSource/filePath' and 'local/featureFileSource/folder' are moved to the local group and renamed to 'local/projectType', 'local/projectFilePath', 'local/folder'. The old configuration setting has been deprecated and cannot be used. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually.");
            }
            // A single link that uses the old target type name rejects the whole configuration.
            if (Synchronization.Links.Any(l => !string.IsNullOrEmpty(l.TargetWorkItemType)))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.Deprecated, $"The configuration setting 'synchronization/link[]/targetWorkItemType' has been renamed to 'synchronization/link[]/targetType' and BelroDor now verifies if a valid work item type has been specified when linking. The old configuration setting has been deprecated and cannot be used. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually.");
            }
            // Setting either of the two old work item names is enough to throw.
            if (!string.IsNullOrEmpty(ToolSettings.TestCaseWorkItemName) ||
                !string.IsNullOrEmpty(ToolSettings.TestSuiteWorkItemName))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.Deprecated, $"The configuration settings 'toolSettings/testCaseWorkItemName' and 'toolSettings/testSuiteWorkItemName' are moved to 'remote/azureDevOps/testCaseWorkItemName' and 'remote/azureDevOps/testSuiteWorkItemName'. The old configuration setting has been deprecated and cannot be used. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually.");
            }
            // This also catches a separator carried over from the old artifact-title setting
            // through the assignment above.
            if (Customizations.SynchronizeLinkedResourceTitles.Enabled &&
                !string.IsNullOrEmpty(Customizations.SynchronizeLinkedResourceTitles.LinkLabelSeparator))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.Deprecated, $"The configuration setting 'customizations/synchronizeLinkedArtifactTitles/linkLabelSeparator' has been moved to 'synchronization/linkLabelSeparator'. The old configuration setting has been deprecated and cannot be used. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually.");
            }
            // Any one of the four moved run settings is enough to throw; RunType counts as set
            // when it is non-null, the others when they are non-empty.
            if (!string.IsNullOrEmpty(PublishTestResults.RunName) || !string.IsNullOrEmpty(PublishTestResults.RunComment) || PublishTestResults.RunType != null || !string.IsNullOrEmpty(PublishTestResults.TestResultComment))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.Deprecated, $"The configuration settings 'publishTestResults/runName', 'publishTestResults/runComment', 'publishTestResults/runType', 'publishTestResults/testResultComment' have been moved to 'publishTestResults/testRunSettings/name', 'publishTestResults/testRunSettings/comment', 'publishTestResults/testRunSettings/runType' and 'publishTestResults/testResultSettings/comment'. The old configuration setting has been deprecated and cannot be used. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually.");
            }
        }

        /// <summary>
        /// Shared per-suite conversion used by every legacy test-suite location. It accepts null
        /// and leaves it alone, and it can be applied more than once because each branch clears its
        /// own trigger.
        /// </summary>
        private void FixLegacyTestSuiteConfiguration(TestSuiteConfiguration testSuite)
        {
            if (testSuite is null) return;

            // Example: TestPlanId 42 with no TestPlan becomes TestPlan "#42". If TestPlan was
            // already "Release" it stays, and the id is just cleared. Either way one warning is
            // added.
            if (testSuite.TestPlanId is not null)
            {
                var testPlanId = testSuite.TestPlanId;
                testSuite.TestPlan ??= $"#{testPlanId}";
                testSuite.TestPlanId = null;
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigTestPlanIdObsolete,
                    $"The 'testPlanId' setting at \"testPlanId\": \"{testPlanId}\" has been replaced by 'testPlan', you can use id in the 'testPlan' setting as '#{testPlanId}'. The old configuration setting has been deprecated and will be removed in a future release. {"Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."}"));
            }
            // Name always overwrites TitleSearch, even one that was already set, and is then
            // cleared, so a second pass over the same suite adds no further warning.
            if (!string.IsNullOrEmpty(testSuite.Name))
            {
                var name = testSuite.Name;
                testSuite.TitleSearch = name;
                testSuite.Name = null;
                Warnings.Add(new ConfigurationWarning(ConfigurationWarningCode.ConfigTestSuiteNameObsolete,
                    $"The 'name' setting of the Test Suite specification at \"name\": \"{name}\" has been replaced by 'titleSearch'. If the Test Suite '{testSuite.TitleSearch}' is a top-level suite in the Test Plan, consider using the 'path' setting instead. The old configuration setting has been deprecated and will be removed in a future release. Please run 'belrodor upgrade' to upgrade the setting or update the configuration file manually."));
            }
        }
    }
}

/*
 * Upgrades an existing BelroDor JSON configuration file in place through an interactive console
 * wizard. The base wizard drives the run: InitializeConfigFile loads the file into a
 * BelroDorConfigFileWriter held on the ConfigUpgradeContext, LoadCompatibilityVersion reads the
 * stored version, and PerformSteps then runs a fixed sequence of nested step objects that all read
 * and edit that one shared writer. Simple steps move, rename, change or delete a single path.
 * Larger steps ask the user how to convert old sections, such as remote/testSuite or
 * addTestCasesToSuites, into the newer hierarchies form. The last step stamps the current
 * compatibility version and schema into the file.
 */
#nullable enable
using Newtonsoft.Json.Linq;
using BelroDor.Configuration;
using BelroDor.IO;
using BelroDor.Licensing;
using BelroDor.Synchronization;
using BelroDor.Synchronization.Dependencies;
using BelroDor.Tracing;
using BelroDor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Configuration.Wizards
{
    public partial class ConfigUpgradeWizard : ConfigWizardBase<ConfigUpgradeContext>
    {
        /// <summary>
        /// Used to check that the configuration file exists and to look for a license file on disk;
        /// the configuration itself is loaded through the command context's file system.
        /// </summary>
        private IFileSystem fileSystem;

        public ConfigUpgradeWizard(IConsole console, IFileSystem fileSystem) : base(console)
        {
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// Entry point for the upgrade command. The base Run receives the upgrade-specific context
        /// taken from the command context and calls back into the overrides below.
        /// </summary>
        public void ConfigUpgrade(CommandContext context)
        {
            this.Run(context, context.UpgradeConfigContext);
        }

        protected override void WriteFinalSuccessMessage(CommandContext context, ConfigUpgradeContext wizardContext)
        {
            // Shown after the wizard completes successfully, pointing the user to a dry run of
            // push against the rewritten file.
            _console.WriteLine($"It is recommended to run 'belrodor push --dryRun' to test the updated configuration.", TraceHighlight.Info);
        }

        /// <summary>
        /// Returns false only when the user declines to continue on an already upgraded file, and
        /// true once every step has been offered. The order matters: UpgradeSuiteScope and the
        /// addTestCasesToSuites upgrade append hierarchies before ExecuteUpgradeMovedSettings runs.
        /// That way, the testPlanId and name upgrades there also reach the hierarchies just
        /// created. UpgradeCompatibilityVersion runs last, so its condition sees every change made
        /// before it.
        /// </summary>
        protected override bool PerformSteps(CommandContext context, ConfigUpgradeContext wizardContext)
        {
            WelcomeStep(wizardContext);

            // Only the major parts are compared here. A file stamped 5.1 is therefore accepted
            // when CurrentVersion is 5.0, while 6.0 aborts the whole wizard with CfgUpgradeTooNew
            // before any step runs.
            if (wizardContext.CompatibilityVersion.Major > CurrentVersion.Major)
            {
                _console.WriteLine($"The configuration file was created for BelroDor v{wizardContext.CompatibilityVersion.Major} that is newer than the current BelroDor version v{CurrentVersion}. Please use BelroDor v{wizardContext.CompatibilityVersion.Major} for this configuration.", TraceHighlight.Error);
                throw new ConfigWizardFailedException(ConfigErrorCode.CfgUpgradeTooNew, "Unable to process configuration file because it is for a newer BelroDor version.");
            }
            
            // Reached for any version at least equal to the current one. For example, a stored "5"
            // loads as 5.0, and with CurrentVersion 5.0 the user is asked whether to go on.
            if (wizardContext.CompatibilityVersion >= CurrentVersion)
            {
                _console.WriteLine($"The configuration file has been already upgraded.", TraceHighlight.Warning);
                // The default answer is no, which ends the wizard without touching the file.
                if (!_console.YesNoQuestion($"Do you want to check deprecated settings and configure optional features", false))
                {
                    return false;
                }
                _console.WriteLine("", TraceHighlight.Default);
            }

            // The steps below are offered in sequence; each one decides through its own conditions
            // whether it applies to this file.
            base.ExecuteStep(new SetupConfigurationKey(), context, wizardContext);
            base.ExecuteStep(new UpgradeLicenseFile(fileSystem), context, wizardContext);
            base.ExecuteStep(new UpgradeSuiteScope(), context, wizardContext);
            base.ExecuteStep(new UpgradePublishTestResultPassingTestAttachments(), context, wizardContext);

            base.ExecuteStep(new SetupRemoteScope(), context, wizardContext);

            base.ExecuteStep(new UpgradeAddTestCasesToSuitesCustomization(), context, wizardContext);
            base.ExecuteStep(new UpgradeCustomFieldUpdatesCustomization(), context, wizardContext);
            base.ExecuteStep(new UpgradeLinkOnChangeInRequirementSynchronizationCustomization(), context, wizardContext);
            
            base.ExecuteStep(new SetupHierarchies(), context, wizardContext);
            base.ExecuteStep(new OfferDeleteMultiSuitePublishTestResults(), context, wizardContext);

            // Moved and renamed settings are handled before deletions. ExecuteUpgradeMovedSettings
            // also runs the Azure DevOps testPlanId and name upgrades.
            ExecuteUpgradeMovedSettings(context, wizardContext);
            ExecuteUpgradeDeletedSettings(context, wizardContext);

            base.ExecuteStep(new UpgradeCompatibilityVersion(), context, wizardContext);

            // The UpgradeCompatibilityVersion step shown here writes only to the file and does not
            // update CompatibilityVersion. So this still reflects the version read at load.
            // Together with a clean writer, it means the user continued on an up-to-date file and
            // no step changed anything.
            if (wizardContext.CompatibilityVersion >= CurrentVersion && !wizardContext.ConfigFileWriter.IsDirty)
            {
                _console.WriteLine($"No non-configured optional features found.", TraceHighlight.Warning);
            }

            return true;
        }

        /// <summary>
        /// Builds the indexed paths of the array's current items. For example, a three-item
        /// "hierarchies" gives "hierarchies[0]", "hierarchies[1]" and "hierarchies[2]". The size is
        /// read once, when the method is called, so items appended afterwards are not included; a
        /// size of 0 yields no paths.
        /// </summary>
        private IEnumerable<string> GetAllArrayItems(string basePath, ConfigUpgradeContext wizardContext)
        {
            return Enumerable.Range(0, wizardContext.ConfigFileWriter.GetArraySize(basePath)).Select(i => $"{basePath}[{i}]");
        }

        /// <summary>
        /// Each MoveSetting deletes the old path and writes the new one unless the new one is
        /// already set. Where one move produces the path the next move reads, the order of these
        /// calls matters.
        /// </summary>
        private void ExecuteUpgradeMovedSettings(CommandContext context, ConfigUpgradeContext wizardContext)
        {
            base.ExecuteStep(new MoveSetting("toolSettings/testCaseWorkItemName", "remote/azureDevOps/testCaseWorkItemName"), context, wizardContext);
            base.ExecuteStep(new MoveSetting("toolSettings/testSuiteWorkItemName", "remote/azureDevOps/testSuiteWorkItemName"), context, wizardContext);
            base.ExecuteStep(new MoveSetting("toolSettings/testsRelationName", "remote/azureDevOps/testsRelationName"), context, wizardContext);

            // The artifact-titles customization is renamed first, so the next step can lift
            // linkLabelSeparator out of it under its new name. In reverse order, files still using
            // the old name would keep the separator inside the renamed object.
            base.ExecuteStep(new MoveSetting<JObject>("customizations/synchronizeLinkedArtifactTitles", "customizations/synchronizeLinkedResourceTitles",
                new CustomizationEnabled("customizations/synchronizeLinkedArtifactTitles")), context, wizardContext);
            base.ExecuteStep(new MoveSetting("customizations/synchronizeLinkedResourceTitles/linkLabelSeparator", "synchronization/linkLabelSeparator",
                new CustomizationEnabled("customizations/synchronizeLinkedResourceTitles")), context, wizardContext);

            ExecuteUpgradeTestSuite(context, wizardContext);

            // Renames targetWorkItemType to targetType in every synchronization/links item. All
            // the steps are collected with ToList before any of them runs.
            GetAllArrayItems("synchronization/links", wizardContext)
                .Select(path => new MoveSetting(path + "/targetWorkItemType", path + "/targetType")).ToList()
                .ForEach(step => base.ExecuteStep(step, context, wizardContext));
            // The three featureFileSource children are moved up into 'local' first, and only then
            // is the featureFileSource object deleted. Deleting it first would lose their values.
            base.ExecuteStep(new MoveSetting("local/featureFileSource/type", "local/projectType"), context, wizardContext);
            base.ExecuteStep(new MoveSetting("local/featureFileSource/filePath", "local/projectFilePath"), context, wizardContext);
            base.ExecuteStep(new MoveSetting("local/featureFileSource/folder", "local/folder"), context, wizardContext);
            base.ExecuteStep(new DeleteSetting("local/featureFileSource"), context, wizardContext);
            base.ExecuteStep(new MoveSetting("local/tags", "local/condition"), context, wizardContext);
            base.ExecuteStep(new MoveSetting("local/defaultFeatureLanguage", "local/defaultDocumentLanguage"), context, wizardContext);

            // The flat run and result settings of publishTestResults are regrouped under
            // testRunSettings and testResultSettings.
            base.ExecuteStep(new MoveSetting("publishTestResults/runName", "publishTestResults/testRunSettings/name"), context, wizardContext);
            base.ExecuteStep(new MoveSetting("publishTestResults/runComment", "publishTestResults/testRunSettings/comment"), context, wizardContext);
            base.ExecuteStep(new MoveSetting("publishTestResults/runType", "publishTestResults/testRunSettings/runType"), context, wizardContext);
            base.ExecuteStep(new MoveSetting("publishTestResults/testResultComment", "publishTestResults/testResultSettings/comment"), context, wizardContext);
            // The flag is inverted while it is moved, because the new setting has the opposite
            // meaning. For example, ignoreNotExecutedTests true becomes includeNotExecutedTests
            // false.
            base.ExecuteStep(new MoveSetting<bool>("publishTestResults/ignoreNotExecutedTests", "publishTestResults/includeNotExecutedTests")
            {
                ValueConverter = value => !value
            }, context, wizardContext);

            // Both 'forceOverride' and 'ignore' map to 'overwrite' for push and for pull. Four
            // steps therefore cover the two old values on the two paths.
            base.ExecuteStep(new ChangeSettingValue("synchronization/push/conflictResolution", "forceOverride", "overwrite"), context, wizardContext);
            base.ExecuteStep(new ChangeSettingValue("synchronization/pull/conflictResolution", "forceOverride", "overwrite"), context, wizardContext);
            base.ExecuteStep(new ChangeSettingValue("synchronization/push/conflictResolution", "ignore", "overwrite"), context, wizardContext);
            base.ExecuteStep(new ChangeSettingValue("synchronization/pull/conflictResolution", "ignore", "overwrite"), context, wizardContext);

            // The 'skip' to 'skipWithWarning' rename additionally carries a VersionCondition on
            // V5.
            base.ExecuteStep(new ChangeSettingValue("synchronization/push/conflictResolution", "skip", "skipWithWarning", new VersionCondition(V5)), context, wizardContext);
            base.ExecuteStep(new ChangeSettingValue("synchronization/pull/conflictResolution", "skip", "skipWithWarning", new VersionCondition(V5)), context, wizardContext);

            // The file format key is renamed, and filePath becomes 'sources[]/value' under the
            // same testResult object.
            base.ExecuteStep(new MoveSetting("publishTestResults/testResult/fileFormat", "publishTestResults/testResult/resultFormat"), context, wizardContext);
            base.ExecuteStep(new MoveSetting("publishTestResults/testResult/filePath", "publishTestResults/testResult/sources[]/value"), context, wizardContext);

            // The explanation is printed before the deletion message, so the user sees why the
            // setting disappears.
            base.ExecuteStep(new DeleteSetting("toolSettings/doNotSynchronizeAutomationUnlessEnabled")
            {
                Explanation = "The 'toolSettings/doNotSynchronizeAutomationUnlessEnabled' is deprecated, because from BelroDor v5, the automation settings are only synchronized when the 'synchronization/automation/enabled' option is set to 'true'."
            }, context, wizardContext);

            // Renames the pull option to its newer name without changing its value.
            base.ExecuteStep(new MoveSetting("synchronization/pull/enableCreatingScenariosForNewTestCases", "synchronization/pull/enableCreatingNewLocalTestCases"), context, wizardContext);

            // For every requirement of the requirementSynchronization customization, a source of
            // 'TestCaseContainer' becomes 'Feature'. Each step is also guarded by that
            // customization being enabled.
            GetAllArrayItems("customizations/requirementSynchronization/requirements", wizardContext)
                .Select(path => new ChangeSettingValue(path + "/source", "TestCaseContainer", "Feature", new CustomizationEnabled("customizations/requirementSynchronization"))).ToList()
                .ForEach(step => base.ExecuteStep(step, context, wizardContext));
        }

        /// <summary>
        /// Applies only to the Azure DevOps product. Collects every place a Test Suite reference
        /// can sit: the fixed paths, each multiSuitePublishTestResults suite, and each hierarchy's
        /// root and node. It then runs the testPlanId moves for all of them before the name moves.
        /// For example, two hierarchies and one multi-suite entry give 4 + 1 + 4 = 9 paths, so 9
        /// steps of each kind.
        /// </summary>
        private void ExecuteUpgradeTestSuite(CommandContext context, ConfigUpgradeContext wizardContext)
        {
            if (context.Settings.Product != BelroDorProduct.BelroDorForAzureDevOps)
            {
                return;
            }

            List<string> testSuitePaths = new List<string>()
            {
                "remote/scope/testSuite",
                "remote/testSuite",
                "publishTestResults/testSuite",
                "customizations/multiSuitePublishTestResults"
            };
            testSuitePaths.AddRange(GetAllArrayItems("customizations/multiSuitePublishTestResults/suites", wizardContext));
            // Each hierarchy contributes two candidate paths, root and node, whether or not both
            // are present in that hierarchy.
            testSuitePaths.AddRange(GetAllArrayItems("hierarchies", wizardContext).SelectMany(hPath => new[] { $"{hPath}/root", $"{hPath}/node" }));

            // Materialized once, so both passes below work on the same list of paths.
            var paths = testSuitePaths.ToArray();

            paths.Select(path => new UpgradeTestPlanId(path)).ToList()
                .ForEach(step => base.ExecuteStep(step, context, wizardContext));

            paths.Select(path => new UpgradeTestSuiteName(path)).ToList()
                .ForEach(step => base.ExecuteStep(step, context, wizardContext));
        }

        /// <summary>
        /// Removes SpecFlow generator settings that have no replacement; each deletion prints its
        /// explanation first.
        /// </summary>
        private void ExecuteUpgradeDeletedSettings(CommandContext context, ConfigUpgradeContext wizardContext)
        {
            base.ExecuteStep(new DeleteSetting("specFlow/specFlowGeneratorFolder")
            {
                Explanation = "The setting 'specFlow/specFlowGeneratorFolder' is deprecated and cannot be used. The support for invoking SpecFlow v2 code-behind generator has been discontinued."
            }, context, wizardContext);

            base.ExecuteStep(new DeleteSetting("specFlow/generateFeatureFileCodeBehinds")
            {
                Explanation = "The setting 'specFlow/generateFeatureFileCodeBehinds' is deprecated and cannot be used. The support for invoking SpecFlow v2 code-behind generator has been discontinued."
            }, context, wizardContext);
        }

        /// <summary>
        /// Fails with CfgCannotOpenFile both when the file is missing and when loading throws. The
        /// underlying exception message is only written to the console; it is not carried in the
        /// thrown exception.
        /// </summary>
        protected override void InitializeConfigFile(CommandContext context, ConfigUpgradeContext wizardContext)
        {
            if (!fileSystem.File.Exists(wizardContext.ConfigFilePath))
            {
                _console.WriteLine($"The configuration file '{wizardContext.ConfigFilePath}' does not exist", TraceHighlight.Error);
                throw new ConfigWizardFailedException(ErrorCode.CfgCannotOpenFile, "The configuration file cannot be opened.");
            }

            try
            {
                // Loaded for the product given on the wizard context; this writer is the single
                // object every later step edits.
                wizardContext.ConfigFileWriter = BelroDorConfigFileWriter.Load(wizardContext.ConfigFilePath, wizardContext.Product, context.FileSystem);
            }
            catch (Exception exc)
            {
                _console.WriteLine($"Error loading configuration file '{wizardContext.ConfigFilePath}': {exc.Message}", TraceHighlight.Error);
                throw new ConfigWizardFailedException(ErrorCode.CfgCannotOpenFile, "The configuration file cannot be opened.");
            }
        }

        protected override void LoadCompatibilityVersion(CommandContext context, ConfigUpgradeContext wizardContext)
        {
            // An absent or blank compatibilityVersion becomes "", which Version.TryParse rejects,
            // so it ends up as UnknownVersion (0.0).
            var compatibilityVersionStr = wizardContext.ConfigFileWriter.GetConfigValue<string>("compatibilityVersion", null)?.Trim() ?? "";
            // Version.TryParse needs at least a major and a minor part. A bare major such as "5",
            // the form UpgradeCompatibilityVersion writes, is therefore padded to "5.0".
            if (!string.IsNullOrEmpty(compatibilityVersionStr) && !compatibilityVersionStr.Contains("."))
            {
                compatibilityVersionStr += ".0";
            }

            if (!Version.TryParse(compatibilityVersionStr, out var compatibilityVersion))
            {
                compatibilityVersion = UnknownVersion;
            }

            // Build and revision parts are dropped; for example, "3.4.2" is stored as 3.4.
            wizardContext.CompatibilityVersion = new Version(compatibilityVersion.Major, compatibilityVersion.Minor);
            context.Tracer.LogVerbose($"Current compatibility version: {wizardContext.CompatibilityVersion}");
        }

        /// <summary>
        /// Returns the writer that InitializeConfigFile stored on the context; nothing else in this
        /// class assigns it.
        /// </summary>
        protected override BelroDorConfigFileWriter GetConfigFileContent(ConfigUpgradeContext wizardContext)
        {
            return wizardContext.ConfigFileWriter;
        }

        /// <summary>
        /// Fallback for a missing or unparsable compatibilityVersion. At 0.0 it compares below
        /// versions such as 5.0, so such files take the "older than current" path. V5 is the
        /// version given to VersionCondition by the v5-specific steps.
        /// </summary>
        public static Version UnknownVersion = new Version(0, 0);
        public static Version V34 = new Version(3, 4);
        public static Version V5 = new Version(5, 0);

        /// <summary>
        /// Prints the introduction and the path of the file being processed before any question is
        /// asked.
        /// </summary>
        private void WelcomeStep(ConfigUpgradeContext wizardContext)
        {
            WriteSectionHeader("Welcome to the BelroDor configuration upgrade wizard!");

            _console.WriteLine("", TraceHighlight.Default);
            _console.WriteLine("The wizard will upgrade your BelroDor configuration file for the latest version. You can review extend the settings by modifying the configuration file afterwards. Please make sure you have a backup of your existing configuration file.", TraceHighlight.Default);
            _console.WriteLine("", TraceHighlight.Default);
            _console.WriteLine("You can find more information about BelroDor configuration settings at https://docs.example/config-reference.", TraceHighlight.Default);
            _console.WriteLine("", TraceHighlight.Default);
            _console.WriteLine($"The configuration file to be processed:", TraceHighlight.Default);
            _console.WriteLine(wizardContext.ConfigFilePath, TraceHighlight.Path, 1);

            WriteGeneralInstructions();
        }

        #region Upgrade Steps

        /// <summary>
        /// String-valued shorthand for MoveSetting&lt;TValue&gt;, used by most of the moves above.
        /// </summary>
        class MoveSetting : MoveSetting<string>
        {
            public MoveSetting(string fromPath, string toPath, params IWizardStepCondition[] additionalConditions) : base(fromPath, toPath, additionalConditions)
            {
            }
        }

        partial class MoveSetting<TValue> : WizardStepBase
        {
            private string fromPath;
            private string toPath;

            /// <summary>
            /// Optional transformation of the moved value. It stays null unless set through an
            /// object initializer; when null, GetUpgradedValue returns the value unchanged.
            /// </summary>
            public Func<TValue, TValue> ValueConverter { get; set; } = default!;

            /// <summary>
            /// The old path is deleted in both branches. An already existing target therefore wins,
            /// and the old value is discarded rather than merged. The success message is printed
            /// either way.
            /// </summary>
            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                // Read before the delete below; reading it afterwards would return the default
                // instead.
                var orgValue = wizardContext.ConfigFileWriter.GetConfigValue<TValue>(this.fromPath, default!);
                wizardContext.ConfigFileWriter.DeleteConfigValue(this.fromPath);
                if (wizardContext.ConfigFileWriter.IsSet(this.toPath))
                {
                    console.WriteLine($"The '{this.toPath}' setting already exists, the value will not be overwritten, but the obsolete setting will be removed.", TraceHighlight.Important);
                }
                else
                {
                    wizardContext.ConfigFileWriter.SetConfigValue(toPath, GetUpgradedValue(orgValue, context, wizardContext));
                }

                console.WriteLine($"The '{this.fromPath}' setting has been upgraded.", TraceHighlight.Success);
                console.WriteLine("", TraceHighlight.Default);
            }

            /// <summary>
            /// Hook for subclasses. UpgradeTestPlanId overrides it to add a '#' prefix, which
            /// bypasses ValueConverter.
            /// </summary>
            protected virtual TValue GetUpgradedValue(TValue value, CommandContext context, ConfigUpgradeContext wizardContext)
            {
                if (ValueConverter == null)
                {
                    return value;
                }

                return ValueConverter(value);
            }
        }

        /// <summary>
        /// String-valued shorthand for ChangeSettingValue&lt;TValue&gt;, used for the enum-like
        /// string settings.
        /// </summary>
        class ChangeSettingValue : ChangeSettingValue<string>
        {
            public ChangeSettingValue(string path, string fromValue, string toValue, params IWizardStepCondition[] additionalConditions) : base(path, fromValue, toValue, additionalConditions)
            {
            }
        }

        partial class ChangeSettingValue<TValue> : WizardStepBase
        {
            private string path;
            private TValue fromValue;
            private TValue toValue;

            /// <summary>
            /// Writes toValue to the path; fromValue appears here only in the message text.
            /// </summary>
            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                wizardContext.ConfigFileWriter.SetConfigValue(this.path, toValue);

                console.WriteLine($"The '{this.path}' setting has been upgraded from '{this.fromValue}' to '{this.toValue}'.", TraceHighlight.Success);
                console.WriteLine("", TraceHighlight.Default);
            }
        }

        partial class DeleteSetting : WizardStepBase
        {
            private string path;

            public string? Explanation { get; set; }

            /// <summary>
            /// Used both by the plain deletions and by OfferDeleteMultiSuitePublishTestResults,
            /// which calls this only after the user agrees.
            /// </summary>
            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                if (!string.IsNullOrEmpty(Explanation))
                {
                    console.WriteLine(Explanation!, TraceHighlight.Default);
                }

                wizardContext.ConfigFileWriter.DeleteConfigValue(this.path);

                console.WriteLine($"The '{this.path}' setting has been deleted.", TraceHighlight.Success);
                console.WriteLine("", TraceHighlight.Default);
            }
        }

        /// <summary>
        /// Lets the final stamp step run in three cases: the file is older than CurrentVersion, the
        /// writer's applied changes include one under 'configurationKey^', or the $schema value
        /// differs from GetSchemaUrl. So an otherwise up-to-date file can still receive a corrected
        /// schema URL.
        /// </summary>
        class UpgradeCompatibilityVersionCondition : IWizardStepCondition
        {
            public bool CanExecute(CommandContext context, ConfigUpgradeContext wizardContext)
            {
                if (wizardContext.CompatibilityVersion < CurrentVersion ||
                    (wizardContext.ConfigFileWriter.IsDirty &&
                     wizardContext.ConfigFileWriter.AppliedChanges.Any(c => c.Item1 == "configurationKey^")) ||
                    wizardContext.ConfigFileWriter.GetConfigValue<string>("$schema", null) != GetSchemaUrl(context))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Writes only the major version, for example "5", which LoadCompatibilityVersion later
        /// reads back as 5.0.
        /// </summary>
        class UpgradeCompatibilityVersion : WizardStepBase
        {
            public UpgradeCompatibilityVersion() : base("Update compatibility version & schema", new UpgradeCompatibilityVersionCondition())
            {
            }

            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                wizardContext.ConfigFileWriter.SetConfigValue("compatibilityVersion^", CurrentVersion.Major.ToString());
                wizardContext.ConfigFileWriter.SetConfigValue("$schema^", GetSchemaUrl(context));

                console.WriteLine("The compatibility version and schema have been updated.", TraceHighlight.Success);
                console.WriteLine("", TraceHighlight.Default);
            }
        }

        /// <summary>
        /// Offered when 'toolSettings/licensePath' is set or a 'belrodor.lic' file exists. The
        /// license file itself is never deleted.
        /// </summary>
        class UpgradeLicenseFile : WizardStepBase
        {
            public UpgradeLicenseFile(IFileSystem fileSystem) : base("Use license key instead of license file", new AnyOfCondition(
                    new ConfigPathExistCondition("toolSettings/licensePath"),
                    new FileExistsCondition("belrodor.lic", fileSystem)))
            {
            }

            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                // Falls back to 'belrodor.lic' when licensePath is absent, the same file name the
                // condition checks for. A relative path is resolved against the configuration's
                // base folder, and Path.Combine keeps an absolute licensePath as it is.
                var licensePath = wizardContext.ConfigFileWriter.GetConfigValue<string>("toolSettings/licensePath", "belrodor.lic");
                var licenseFullPath = Path.Combine(context.Settings.Configuration.BaseFolder, licensePath);

                console.WriteLine($"You have a configured license file at '{licenseFullPath}' that is used by BelroDor to get the license information.", TraceHighlight.Default);
                console.WriteLine($"You can now also use a 'license key' that is a single text that can be configured in 'toolSettings/license' or can be provided using the '--license' command line option. The license key can also be configured in the user-specific configuration file.", TraceHighlight.Default);
                if (!console.YesNoQuestion($"Do you want to use a license key instead of the file", false))
                {
                    console.WriteLine($"The license configuration has not changed.", TraceHighlight.Warning);
                    console.WriteLine("", TraceHighlight.Default);
                    return;
                }

                string licenseKey;
                try
                {
                    // Any failure while reading the file or building the key returns early. The
                    // configuration stays untouched, because licensePath is only deleted after a
                    // key was obtained.
                    licenseKey = LicenseReader.GetSingleKey(LicenseReader.ReadLicenseFromFile(context.FileSystem, licenseFullPath, true));
                }
                catch (Exception exc)
                {
                    console.WriteLine($"Error while generating license key. {exc.Message}", TraceHighlight.Error);
                    console.WriteLine($"The license configuration has not changed.", TraceHighlight.Warning);
                    console.WriteLine("", TraceHighlight.Default);
                    return;
                }

                // licensePath is replaced by the inline key, which is also echoed to the console
                // so the user can move it elsewhere.
                wizardContext.ConfigFileWriter.DeleteConfigValue("toolSettings/licensePath");
                wizardContext.ConfigFileWriter.SetConfigValue("toolSettings/license", licenseKey);

                console.WriteLine("", TraceHighlight.Default);
                console.WriteLine($"The license key has been generated and set to 'toolSettings/license'. You can move this setting to user-specific config file or to an environment variable (in that case use '{{env:ENV_VAR}}' format).", TraceHighlight.Success);
                console.WriteLine($"You can delete the license file once the changes are confirmed.", TraceHighlight.Success);
                console.WriteLine($"Your license key is:", TraceHighlight.Default);
                console.WriteLine($"  {licenseKey}", TraceHighlight.Default);
                console.WriteLine("", TraceHighlight.Default);
            }
        }
        
        class UpgradeSuiteScope : WizardStepBase
        {
            public UpgradeSuiteScope() : base("Upgrade remote/testSuite",
                new ConfigPathExistCondition("remote/testSuite"),
                ProductCondition.BelroDorForAzureDevOps)
            {
            }

            /// <summary>
            /// The suite object is read before any branch deletes remote/testSuite. Option 1 keeps
            /// it as a testSuite remote scope, option 2 appends it as a new single-node hierarchy,
            /// and option 3 just removes it. Options are numbered from 1, and 1 is the default.
            /// </summary>
            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                JObject? suite = wizardContext.ConfigFileWriter.GetConfigValue<JObject?>("remote/testSuite", null);

                console.WriteLine($"You have configured the 'remote/testSuite' setting earlier. This setting was used by BelroDor as 'remote scope' - information in Azure DevOps that was used to detect if a local test case has been removed.", TraceHighlight.Default);
                console.WriteLine($"You can still use a Test Suite as remote scope, but there is a new 'managed query' option for handling remote scope that is more convenient to use.", TraceHighlight.Default);
                console.WriteLine("", TraceHighlight.Default);

                var option = console.ChooseFromValuesInLinesQuestion("How to upgrade the existing 'remote/testSuite' setting?", new string[]
                {
                    "Keep the existing Test Suite remote scope setting, but convert it to new configuration format.",
                    "Convert 'remote/testSuite' to a synchronized Test Suite hierarchy and use other type of remote scope.",
                    "Remove the 'remote/testSuite' setting. You will be offered to configure a remote suite in a later step."
                }, 1);

                switch (option)
                {
                    case 1:
                        wizardContext.ConfigFileWriter.SetConfigValue("remote/scope/type", "testSuite");
                        wizardContext.ConfigFileWriter.SetConfigValue("remote/scope/testSuite", suite);
                        wizardContext.ConfigFileWriter.DeleteConfigValue("remote/testSuite");
                        break;
                    case 2:
                        // The hierarchy name falls back from the suite's name, to its path, to
                        // "suite-" plus its id. For example, a suite with only id 42 gives
                        // "suite-42", and one with none of these gives "suite-unknown".
                        var suiteName = wizardContext.ConfigFileWriter.GetConfigValue<string?>("remote/testSuite/name", null) ??
                            wizardContext.ConfigFileWriter.GetConfigValue<string?>("remote/testSuite/path", null) ??
                            "suite-" + (wizardContext.ConfigFileWriter.GetConfigValue<string?>("remote/testSuite/id", null) ?? "unknown");

                        // The current array size is one past the last index, so the three writes
                        // below fill a new hierarchy appended at the end.
                        var hierarchyCount = wizardContext.ConfigFileWriter.GetArraySize("hierarchies");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/name", suiteName);
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/type", "single");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/node", suite);
                        wizardContext.ConfigFileWriter.DeleteConfigValue("remote/testSuite");
                        break;
                    case 3:
                        wizardContext.ConfigFileWriter.DeleteConfigValue("remote/testSuite");
                        break;
                }

                console.WriteLine("The 'remote/testSuite' setting has been upgraded.", TraceHighlight.Success);
                console.WriteLine("", TraceHighlight.Default);
            }
        }

        class UpgradeAddTestCasesToSuitesCustomization : WizardStepBase
        {
            public UpgradeAddTestCasesToSuitesCustomization() : base("Upgrade AddTestCasesToSuites customization",
                new ConfigPathExistCondition("customizations/addTestCasesToSuites"),
                ProductCondition.BelroDorForAzureDevOps)
            {
            }

            /// <summary>
            /// If the customization is disabled, it is only removed, after confirmation; declining
            /// throws UserInputCancelledException. Otherwise the suites are normalized to testPlan
            /// values and converted as the user chooses. All three options end by deleting the old
            /// customization.
            /// </summary>
            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                if (!new CustomizationEnabled("customizations/addTestCasesToSuites").CanExecute(context, wizardContext))
                {
                    console.WriteLine("The AddTestCasesToSuites customization is currently not enabled so it will be removed by the upgrade wizard. If you with to upgrade the customization, please enable it first and rerun the wizard.", TraceHighlight.Default);
                    if (!console.YesNoQuestion("Do you want to continue with removing the customization", true))
                    {
                        throw new UserInputCancelledException();
                    }
                    wizardContext.ConfigFileWriter.DeleteConfigValue("customizations/addTestCasesToSuites");
                    console.WriteLine("", TraceHighlight.Default);
                    console.WriteLine("The 'customizations/addTestCasesToSuites' setting has been removed.", TraceHighlight.Success);
                    console.WriteLine("", TraceHighlight.Default);
                    return;
                }

                // Array items that are not objects are dropped, and a missing array gives an empty
                // suite list.
                var suites = (wizardContext.ConfigFileWriter.GetConfigValue<JArray?>("customizations/addTestCasesToSuites/testSuites", null)?.OfType<JObject>().ToArray()) ?? Array.Empty<JObject>();
                var useSuiteNames = suites.Any(s => s.ContainsKey("name"));
                var useSuiteIds = suites.Any(s => s.ContainsKey("id"));

                console.WriteLine("You have configured the 'customizations/addTestCasesToSuites' setting earlier. BelroDor can now synchronize complex Test Suite hierarchies through the new 'hierarchies' configuration section that provides more options.", TraceHighlight.Default);
                console.WriteLine("One hierarchy can contain every Test Case only once, but you can configure multiple hierarchies.", TraceHighlight.Default);
                console.WriteLine("If your Test Suite structure you have configured in the AddTestCasesToSuites customization included every Test Case once, it is recommended to convert it to a single 'custom' hierarchy. If you had Test Case duplicates in your configuration, you should convert it to multiple single-node hierarchy.", TraceHighlight.Default);
                if (useSuiteNames || useSuiteIds)
                {
                    console.WriteLine("", TraceHighlight.Default);
                    console.WriteLine("Some of your Test Suites has been specified with 'name' or 'id'. When choosing single 'custom' hierarchy, the nodes will be changed to 'path', assuming that those are top-level suites in the Test Plan. If you choose this, review and correct the path values if necessary!", TraceHighlight.Default);
                }
                console.WriteLine("", TraceHighlight.Default);

                var option = console.ChooseFromValuesInLinesQuestion("How to upgrade the existing 'customizations/addTestCasesToSuites' setting?", new string[]
                {
                    "Convert Test Suite configurations to a single 'custom' hierarchy (recommended, behavior change!)",
                    "Convert Test Suite configurations to multiple single-node hierarchy (compatible)",
                    "Remove the 'customizations/addTestCasesToSuites' setting"
                }, 2);

                // The root plan comes from testPlan, or else from testPlanId written as "#id"; for
                // example, testPlanId 7 gives "#7".
                var rootPlan = wizardContext.ConfigFileWriter.GetConfigValue<string?>("customizations/addTestCasesToSuites/testPlan", null);
                var rootPlanId = wizardContext.ConfigFileWriter.GetConfigValue<string?>("customizations/addTestCasesToSuites/testPlanId", null);

                if (rootPlan == null && rootPlanId != null)
                {
                    rootPlan = $"#{rootPlanId}";
                }

                // Per-suite testPlanId values are turned into testPlan "#id" the same way, so the
                // comparisons below see only testPlan.
                foreach (var suite in suites.Where(s => s.ContainsKey("testPlanId")))
                {
                    suite["testPlan"] = $"#{suite["testPlanId"]}";
                    suite.Remove("testPlanId");
                }

                if (rootPlan == null)
                {
                    // No root Test Plan is specified through the testPlan or testPlanId value
                    // Allow final fallback to infer it from the individual Test Suite element's testPlan/testPlanId - if exactly one is found, use that
                    var suitePlans = suites.Where(s => s.ContainsKey("testPlan")).Select(s => s["testPlan"]?.Value<string>()).Where(p => p != null).Distinct().ToArray();
                    // For example, suites with testPlan "A", "A" and "B" give two distinct plans,
                    // so the root stays null and each suite keeps its own plan.
                    rootPlan = suitePlans.Length == 1 ? suitePlans[0] : null;
                }

                // Suites on the root plan drop their own testPlan so they inherit it from the
                // root; suites on other plans keep theirs.
                if (rootPlan != null)
                {
                    // remove node specific Test Plan values that match the root Test Plan name
                    foreach (var suite in suites.Where(s => s["testPlan"]?.Value<string>() == rootPlan))
                    {
                        suite.Remove("testPlan");
                    }
                }

                // Read once here. Option 1 writes everything into this one new index, while option
                // 2 re-reads it after each hierarchy.
                int hierarchyCount = wizardContext.ConfigFileWriter.GetArraySize("hierarchies");
                switch (option)
                {
                    case 1:
                        {
                            // Single custom hierarchy
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/root/testPlan", rootPlan ?? "TODO: Test Plan name");
                            // The custom hierarchy starts at the plan's root path, and keeps any
                            // extra nodes and Test Cases it finds rather than removing them.
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/root/path", "/");
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/name", "addTestCasesToSuites-suites");
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/type", "custom");
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/onAdditionalNodes", "keep");
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/onAdditionalTestCases", "keep");
                            foreach(var suite in suites)
                            {
                                if (suite.ContainsKey("name"))
                                {
                                    suite.SetFirst("path", $"{suite["name"]}");
                                    suite.Remove("name");
                                }
                                if (suite.ContainsKey("id"))
                                {
                                    suite.SetFirst("path", $"TODO: path for Test Suite #{suite["id"]}");
                                    suite.Remove("id");
                                }

                                // Each converted suite is appended as another node of the same
                                // hierarchy.
                                wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/nodes[]", suite);
                            }
                        }
                        // Continues into the deletion shared by all options.
                        goto case 3;
                    case 2:
                        // Multiple single-node hierarchies
                        foreach (var (suite, index) in suites.Select((s, i) => (s, i + 1)))
                        {
                            // The condition moves from the node to the hierarchy level, so it is
                            // removed from the node object before that object is stored.
                            var condition = suite["condition"]?.Value<string>();
                            suite.Remove("condition");

                            if (rootPlan != null && !suite.ContainsKey("testPlan"))
                            {
                                // Ensure each single hierarchy/node has its own Test Plan information
                                suite["testPlan"] = rootPlan;
                            }

                            // Names are numbered from 1; for example, three suites give
                            // addTestCasesToSuites-suites-1 to -3.
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/name", $"addTestCasesToSuites-suites-{index}");
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/type", "single");
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/onAdditionalTestCases", "keep");
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/node", suite);
                            if (condition != null)
                            {
                                wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyCount}]/condition", condition);
                            }

                            // Re-read so the next suite gets the next free index; without this,
                            // every suite would overwrite the same hierarchy.
                            hierarchyCount = wizardContext.ConfigFileWriter.GetArraySize("hierarchies");
                        }
                        goto case 3;
                    case 3:
                        // Every option reaches this point, so the old customization is deleted
                        // whichever conversion was chosen.
                        wizardContext.ConfigFileWriter.DeleteConfigValue("customizations/addTestCasesToSuites");
                        break;
                }

                console.WriteLine("The 'customizations/addTestCasesToSuites' setting has been upgraded.", TraceHighlight.Success);
                console.WriteLine("", TraceHighlight.Default);
            }
        }

        class UpgradeCustomFieldUpdatesCustomization : WizardStepBase
        {
            public UpgradeCustomFieldUpdatesCustomization() : base("Upgrade CustomFieldUpdates customization",
                new ConfigPathExistCondition("customizations/customFieldUpdates"))
            {
            }

            /// <summary>
            /// Handles a disabled customization the same way as the addTestCasesToSuites upgrade.
            /// When enabled, each property of 'updates' becomes a key under
            /// synchronization/fieldUpdates; for example, {"Priority": "1"} gives
            /// synchronization/fieldUpdates/Priority = "1". An absent 'updates' copies nothing, and
            /// the customization is deleted afterwards.
            /// </summary>
            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                if (!new CustomizationEnabled("customizations/customFieldUpdates").CanExecute(context, wizardContext))
                {
                    console.WriteLine("The CustomFieldUpdates customization is currently not enabled so it will be removed by the upgrade wizard. If you with to upgrade the customization, please enable it first and rerun the wizard.", TraceHighlight.Default);
                    if (!console.YesNoQuestion("Do you want to continue with removing the customization", true))
                    {
                        throw new UserInputCancelledException();
                    }
                    wizardContext.ConfigFileWriter.DeleteConfigValue("customizations/customFieldUpdates");
                    console.WriteLine("", TraceHighlight.Default);
                    console.WriteLine("The 'customizations/customFieldUpdates' setting has been removed.", TraceHighlight.Success);
                    console.WriteLine("", TraceHighlight.Default);
                    return;
                }

                var fieldUpdates = (wizardContext.ConfigFileWriter.GetConfigValue<JObject?>("customizations/customFieldUpdates/updates", null) ?? new JObject()).Properties();
                foreach (var fieldUpdate in fieldUpdates)
                {
                    wizardContext.ConfigFileWriter.SetConfigValue("synchronization/fieldUpdates/" + fieldUpdate.Name, fieldUpdate.Value);
                }

                wizardContext.ConfigFileWriter.DeleteConfigValue("customizations/customFieldUpdates");

                console.WriteLine("The 'customizations/customFieldUpdates' setting has been upgraded.", TraceHighlight.Success);
                console.WriteLine("", TraceHighlight.Default);
            }
        }

        /// <summary>
        /// Turns a testPlanId into the '#'-prefixed testPlan form; for example, "12" becomes "#12".
        /// </summary>
        class UpgradeTestPlanId : MoveSetting
        {
            public UpgradeTestPlanId(string basePath) : base(basePath + "/testPlanId", basePath + "/testPlan")
            {
            }

            protected override string GetUpgradedValue(string value, CommandContext context, ConfigUpgradeContext wizardContext)
            {
                return "#" + value;
            }
        }

        /// <summary>
        /// Renames a suite's 'name' key to 'titleSearch' without changing its value.
        /// </summary>
        class UpgradeTestSuiteName : MoveSetting
        {
            public UpgradeTestSuiteName(string basePath) : base(basePath + "/name", basePath + "/titleSearch")
            {
            }
        }

        class OfferDeleteMultiSuitePublishTestResults : DeleteSetting
        {
            public OfferDeleteMultiSuitePublishTestResults() : base("customizations/multiSuitePublishTestResults",
                new CustomizationEnabled("customizations/multiSuitePublishTestResults"),
                ProductCondition.BelroDorForAzureDevOps)
            {
            }

            /// <summary>
            /// Applies only when the customization is enabled and the product is Azure DevOps. It
            /// asks first, with no as the default, and runs the base deletion only on yes.
            /// </summary>
            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                console.WriteLine("The 'MultiSuitePublishTestResults' customization is currently enabled in your configuration and allows publishing test results to multiple Test Suites. You can now define synchronized Test Suite hierarchies with BelroDor through the 'hierarchies' setting and you can publish test results to an entire hierarchy using the '--hierarchy' command line option of the 'publish-test-results' command. Publishing to multiple hierarchies is also supported by using the command line option multiple times.", TraceHighlight.Default);
                console.WriteLine("With the introduction of hierarchies, most of the use-cases of the 'MultiSuitePublishTestResults' customization are covered in a more convenient way, so you can consider deleting this customization from the configuration.", TraceHighlight.Default);
                if (!console.YesNoQuestion($"Do you want to remove the 'MultiSuitePublishTestResults' customization", false))
                {
                    console.WriteLine("The 'MultiSuitePublishTestResults' customization has not been removed.", TraceHighlight.Warning);
                    return;
                }
                base.Execute(context, wizardContext, console);
            }
        }

        class UpgradePublishTestResultPassingTestAttachments : WizardStepBase
        {
            public UpgradePublishTestResultPassingTestAttachments() : base("Upgrade publish test result passing test attachments", new VersionCondition(V5))
            {
            }

            /// <summary>
            /// Answering yes pins the old 'all' behaviour explicitly. Answering no writes nothing,
            /// which leaves the new default in effect.
            /// </summary>
            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                console.WriteLine("The default behavior of how BelroDor publishes attachments for passing tests has changed. By default, the 'test output' of the passing tests are not published as attachments named as 'Standard_Console_Output.log' to reduce published data and improve the performance of test result publishing.", TraceHighlight.Default);
                console.WriteLine("You can configure with the 'publishTestResults/publishAttachmentsForPassingTests' setting how you want to publish attachments for passing tests. The following options are available:", TraceHighlight.Default);
                console.WriteBulletPoint("'none' - no attachments are published for passing tests");
                console.WriteBulletPoint("'files' - only attached files are published for passing tests, but not the test output (v5 default)");
                console.WriteBulletPoint("'all' - both file and test output is published for passing tests (v3 default)"); 
                console.WriteLine("", TraceHighlight.Default);
                if (console.YesNoQuestion($"Do you want to keep v3 behavior ('all') for publishing attachments for passing tests", false))
                {
                    wizardContext.ConfigFileWriter.SetConfigValue("publishTestResults/publishAttachmentsForPassingTests", "all");
                    console.WriteLine("The previous behavior has been configured.", TraceHighlight.Success);
                }
                else
                {
                    console.WriteLine("The new behavior is used.", TraceHighlight.Warning);
                }
                console.WriteLine("", TraceHighlight.Default);
            }
        }

        class UpgradeLinkOnChangeInRequirementSynchronizationCustomization : WizardStepBase
        {
            /// <summary>
            /// Offered only when at least one requirement has a linkOnChange that has no 'links'
            /// key yet.
            /// </summary>
            public UpgradeLinkOnChangeInRequirementSynchronizationCustomization() : base("Upgrade deprecated 'linkOnChange' usage for RequirementSynchronization customization",
                new CustomizationEnabled("customizations/requirementSynchronization"),
                new AnyArrayItemCondition("customizations/requirementSynchronization/requirements", itemPath =>
                    All(
                        new ConfigPathExistCondition($"{itemPath}/linkOnChange"),
                        Not(new ConfigPathExistCondition($"{itemPath}/linkOnChange/links"))
                    )
                ),
                ProductCondition.BelroDorForAzureDevOps)
            {
            }

            public override void Execute(CommandContext context, ConfigUpgradeContext wizardContext, IConsole console)
            {
                // Each requirement whose linkOnChange is an object without 'links' has targetId,
                // relationship, linkTemplate and targetType moved under linkOnChange/links[] and
                // removed from their old place. Keys absent from the object are skipped, values
                // are written as strings, and other requirements are left unchanged.
                var requirements = wizardContext.ConfigFileWriter.GetConfigValue<JArray?>("customizations/requirementSynchronization/requirements", null)?.OfType<JObject>().ToArray() ?? Array.Empty<JObject>();
                foreach (var (requirementProperties, i) in requirements.Select((r, i) => (r, i)))
                {
                    // The index i from the array read above addresses the same item in the writer
                    // paths below.
                    if (requirementProperties.ContainsKey("linkOnChange") && requirementProperties["linkOnChange"] is JObject linkOnChange && !linkOnChange.ContainsKey("links"))
                    {
                        // Old syntax, move it into the links array
                        foreach (var x in new[] { "targetId", "relationship", "linkTemplate", "targetType" }.Where(linkOnChange.ContainsKey))
                        {
                            wizardContext.ConfigFileWriter.SetConfigValue($"customizations/requirementSynchronization/requirements[{i}]/linkOnChange/links[]/{x}", linkOnChange[x]?.ToString());
                            wizardContext.ConfigFileWriter.DeleteConfigValue($"customizations/requirementSynchronization/requirements[{i}]/linkOnChange/{x}");
                        }
                        console.WriteLine($"The 'customizations/requirementSynchronization/requirements[{i}]/linkOnChange' setting has been upgraded.", TraceHighlight.Success);
                    }
                }
                console.WriteLine("", TraceHighlight.Default);
            }
        }
        #endregion
    }
}

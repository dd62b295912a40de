/*
 * Runs an interactive console wizard that creates or updates a BelroDor configuration file. Run
 * resolves the config file path, then calls the subclass hooks InitializeConfigFile,
 * LoadCompatibilityVersion and PerformSteps, and then WriteConfigFilesStep to show the pending
 * changes, ask for confirmation and save. Subclasses build steps from WizardStepBase, and each
 * step is gated by IWizardStepCondition objects. These conditions read the wizard context's
 * ConfigFileWriter, its compatibility version, the product or the file system. ExecuteStep runs a
 * step only when all of its conditions hold, and numbers it with a counter kept in the wizard
 * context. Three ready-made steps set up the configuration key, the remote scope and Test Suite
 * hierarchies, writing values by slash-separated config paths.
 */
using Newtonsoft.Json.Linq;
using BelroDor.IO;
using BelroDor.Plugins;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.Configuration.Wizards
{
    /// <summary>
    /// Base class for wizards whose per-run state lives in a TWizardContext. The instance itself
    /// holds only the console, so the context object carries the config writer, file path,
    /// compatibility version and step counter between the abstract hooks and the steps.
    /// </summary>
    public abstract class ConfigWizardBase<TWizardContext> where TWizardContext : ConfigWizardContext
    {
        /// <summary>
        /// Console for the base class's own output and prompts. Steps receive a console through
        /// Execute instead, and ExecuteStep passes this same instance.
        /// </summary>
        protected readonly IConsole _console;

        /// <summary>
        /// This is a static field of a generic class, so each closed ConfigWizardBase&lt;T&gt; has
        /// its own copy. It is writable and starts at the lower inclusive bound of the product
        /// compatibility range.
        /// </summary>
        public static Version CurrentVersion = AppEnvironment.ProductCompatibilityVersion.MinInclusive;

        /// <summary>
        /// Predicate that decides whether a step runs. ExecuteStep requires every condition of a
        /// step to return true, and the combinator classes below build compound rules from these.
        /// </summary>
        protected interface IWizardStepCondition
        {
            bool CanExecute(CommandContext context, TWizardContext wizardContext);
        }

        /// <summary>
        /// Range check on the context's compatibility version: the minimum is inclusive, the
        /// maximum exclusive, and a null bound is open. Example: with min 3.0 and max 4.0, version
        /// 3.0 passes and 4.0 fails.
        /// </summary>
        protected class VersionCondition : IWizardStepCondition
        {
            private Version _minVersion;
            private Version _maxVersion;

            public VersionCondition(Version minVersion, Version maxVersion)
            {
                _minVersion = minVersion;
                _maxVersion = maxVersion;
            }

            /// <summary>
            /// Upper bound only: passes for any compatibility version below maxVersion.
            /// </summary>
            public VersionCondition(Version maxVersion) : this(null, maxVersion)
            {
            }

            public bool CanExecute(CommandContext context, TWizardContext wizardContext)
            {
                // A null CompatibilityVersion passes every range, so when LoadCompatibilityVersion
                // leaves it unset, all version-gated steps run.
                return wizardContext.CompatibilityVersion == null || ((_minVersion == null || wizardContext.CompatibilityVersion >= _minVersion) && (_maxVersion == null || wizardContext.CompatibilityVersion < _maxVersion));
            }
        }

        /// <summary>
        /// Passes when the config path has a value. A path whose value reads back as null counts as
        /// absent.
        /// </summary>
        protected class ConfigPathExistCondition : IWizardStepCondition
        {
            private string _configPath;

            public ConfigPathExistCondition(string configPath)
            {
                _configPath = configPath;
            }

            public bool CanExecute(CommandContext context, TWizardContext wizardContext)
            {
                return wizardContext.ConfigFileWriter.GetConfigValue<object>(_configPath) != null;
            }
        }

        /// <summary>
        /// Inverse of ConfigPathExistCondition. The configuration key and remote scope steps use it
        /// so they are offered only while their setting is not configured yet.
        /// </summary>
        protected class ConfigPathMissingCondition : IWizardStepCondition
        {
            private string _configPath;

            public ConfigPathMissingCondition(string configPath)
            {
                _configPath = configPath;
            }

            public bool CanExecute(CommandContext context, TWizardContext wizardContext)
            {
                return wizardContext.ConfigFileWriter.GetConfigValue<object>(_configPath) == null;
            }
        }

        /// <summary>
        /// Compares against the product in the command settings, not the wizard context's Product
        /// copy; Run sets both to the same value.
        /// </summary>
        protected class ProductCondition : IWizardStepCondition
        {
            /// <summary>
            /// Shared instances for the two products, so step declarations can reuse them instead
            /// of creating their own.
            /// </summary>
            public static readonly ProductCondition BelroDorForAzureDevOps = new ProductCondition(BelroDorProduct.BelroDorForAzureDevOps);
            public static readonly ProductCondition BelroDorForJira = new ProductCondition(BelroDorProduct.BelroDorForJira);
            private BelroDorProduct _product;

            public ProductCondition(BelroDorProduct product)
            {
                _product = product;
            }

            public bool CanExecute(CommandContext context, TWizardContext wizardContext)
            {
                return context.Settings.Product == _product;
            }
        }

        /// <summary>
        /// Passes only when the path is set and its value, read as TValue, equals the expected
        /// value by object.Equals. An unset path fails even when the expected value is a default
        /// such as false.
        /// </summary>
        protected class ConfigSettingEquals<TValue> : IWizardStepCondition
        {
            private string _configPath;
            private TValue _value;

            public ConfigSettingEquals(string configPath, TValue value)
            {
                _configPath = configPath;
                _value = value;
            }

            public bool CanExecute(CommandContext context, TWizardContext wizardContext)
            {
                return wizardContext.ConfigFileWriter.IsSet(_configPath) && object.Equals(wizardContext.ConfigFileWriter.GetConfigValue<TValue>(_configPath), _value);
            }
        }

        /// <summary>
        /// Checks that '&lt;customizationPath&gt;/enabled' is set and equals true.
        /// </summary>
        protected class CustomizationEnabled : ConfigSettingEquals<bool>
        {
            public CustomizationEnabled(string customizationPath) : base($"{customizationPath}/enabled", true)
            {
            }
        }

        /// <summary>
        /// Logical OR. It stops at the first true condition and returns false when no conditions
        /// are given.
        /// </summary>
        protected class AnyOfCondition : IWizardStepCondition
        {
            private IWizardStepCondition[] _conditions;

            public AnyOfCondition(params IWizardStepCondition[] conditions)
            {
                _conditions = conditions;
            }

            public bool CanExecute(CommandContext context, TWizardContext wizardContext)
            {
                return _conditions.Any(c => c.CanExecute(context, wizardContext));
            }
        }

        /// <summary>
        /// Logical NOT of a single condition; the Not helper creates it.
        /// </summary>
        protected class NegateCondition : IWizardStepCondition
        {
            private IWizardStepCondition _condition;

            public NegateCondition(IWizardStepCondition condition)
            {
                _condition = condition;
            }

            public bool CanExecute(CommandContext context, TWizardContext wizardContext)
            {
                return !_condition.CanExecute(context, wizardContext);
            }
        }

        /// <summary>
        /// Logical AND. It stops at the first false condition and returns true when no conditions
        /// are given.
        /// </summary>
        protected class AllCondition : IWizardStepCondition
        {
            private IWizardStepCondition[] _conditions;

            public AllCondition(params IWizardStepCondition[] conditions)
            {
                _conditions = conditions;
            }

            public bool CanExecute(CommandContext context, TWizardContext wizardContext)
            {
                return _conditions.All(c => c.CanExecute(context, wizardContext));
            }
        }

        /// <summary>
        /// Passes when at least one object in the array at _arrayPath satisfies the condition built
        /// for it. The factory receives an indexed path such as 'hierarchies[1]' and returns the
        /// condition to test, so an item condition can address that item's own settings.
        /// </summary>
        protected class AnyArrayItemCondition : IWizardStepCondition
        {
            private string _arrayPath;
            private Func<string, IWizardStepCondition> _arrayItemCondition;

            public AnyArrayItemCondition(string arrayPath, Func<string, IWizardStepCondition> arrayItemCondition)
            {
                _arrayPath = arrayPath;
                _arrayItemCondition = arrayItemCondition;
            }

            public bool CanExecute(CommandContext context, TWizardContext wizardContext)
            {
                // Non-object items are filtered out. A missing path or a non-array value gives
                // null.
                var array = wizardContext.ConfigFileWriter.GetConfigValue<JArray>(_arrayPath)?.OfType<JObject>()?.ToArray();

                // A missing or empty array has no item that could match.
                if (array == null || array.Length == 0)
                    return false;

                for (int i = 0; i < array.Length; i++)
                {
                    // A fresh condition is built for each item, and the loop stops at the first
                    // match.
                    if (_arrayItemCondition($"{_arrayPath}[{i}]").CanExecute(context, wizardContext))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Checks for a file relative to the configured base folder, using the injected file system
        /// rather than the one on the command context.
        /// </summary>
        protected class FileExistsCondition : IWizardStepCondition
        {
            private string _file;
            private IFileSystem _fileSystem;

            public FileExistsCondition(string filePath, IFileSystem fileSystem)
            {
                _file = filePath;
                _fileSystem = fileSystem;
            }

            public bool CanExecute(CommandContext context, TWizardContext wizardContext)
            {
                return _fileSystem.File.Exists(Path.Combine(context.Settings.Configuration.BaseFolder, _file));
            }
        }

        protected ConfigWizardBase(IConsole console)
        {
            _console = console;
        }

        /// <summary>
        /// The order matters. The config path and the sync base folder are fixed first, so
        /// InitializeConfigFile sees the final location. The compatibility version is loaded after
        /// initialization, so version conditions evaluated during PerformSteps can read it. If
        /// PerformSteps returns false, the run ends with a message and nothing is written.
        /// </summary>
        protected void Run(CommandContext context, TWizardContext wizardContext)
        {
            // Copies the product into the wizard context so steps and subclasses can read it
            // there.
            wizardContext.Product = context.Settings.Product;
            // A relative or missing file name is resolved against the configured base folder. If
            // no file name is given, "belrodor.json" is used.
            wizardContext.ConfigFilePath = Path.Combine(context.Settings.Configuration.BaseFolder, wizardContext.ConfigFilePath ?? "belrodor.json");
            // Sets the sync settings' base folder to the directory of the resolved config file;
            // for example, 'C:\work\belrodor.json' gives 'C:\work'.
            context.Settings.AsSyncSettings().BaseFolder = Path.GetDirectoryName(wizardContext.ConfigFilePath);

            InitializeConfigFile(context, wizardContext);
            LoadCompatibilityVersion(context, wizardContext);

            if (!PerformSteps(context, wizardContext))
            {
                _console.WriteLine("Configuration wizard cancelled.", TraceHighlight.Cancel);
                return;
            }

            // Reached only when every step completed. It can still end without saving, either when
            // nothing changed or when the user declines.
            WriteConfigFilesStep(context, wizardContext);
        }

        /// <summary>
        /// Called after InitializeConfigFile. The version it stores in the wizard context is what
        /// VersionCondition checks.
        /// </summary>
        protected abstract void LoadCompatibilityVersion(CommandContext context, TWizardContext wizardContext);

        /// <summary>
        /// Called first, after ConfigFilePath has been resolved to a full path.
        /// </summary>
        protected abstract void InitializeConfigFile(CommandContext context, TWizardContext wizardContext);

        /// <summary>
        /// Runs the wizard's steps. Returning false cancels the run before anything is saved.
        /// </summary>
        protected abstract bool PerformSteps(CommandContext context, TWizardContext wizardContext);

        /// <summary>
        /// Returns the writer whose content gets saved. WriteConfigFilesStep stores it on the
        /// command context and reads its IsDirty, IsNew, FileContent and AppliedChanges.
        /// </summary>
        protected abstract BelroDorConfigFileWriter GetConfigFileContent(TWizardContext wizardContext);

        protected void WriteSectionHeader(string title)
        {
            _console.WriteLine(title, TraceHighlight.Emphasize);
        }

        protected void WriteGeneralInstructions()
        {
            _console.WriteLine("");
            _console.WriteLine("The values in parenthesis after the prompts are default values that can be accepted by pressing the enter key.");
            _console.WriteLine("Press ^C at any time to cancel.");
            _console.WriteLine("");
        }

        /// <summary>
        /// Static so callers without a wizard instance can get the schema location for the current
        /// product.
        /// </summary>
        public static string GetSchemaUrl(CommandContext context, bool userSpecificConfiguration = false)
        {
            return BelroDorConfigFileWriter.GetSchemaUrl(context.Settings.Product, userSpecificConfiguration);
        }

        /// <summary>
        /// Final stage: shows what will be written, asks for confirmation, saves the main file and
        /// then, if requested, the user-level credentials. Declining throws
        /// UserInputCancelledException and a failed save throws ConfigWizardFailedException, so
        /// callers see both outcomes as exceptions rather than as a return value.
        /// </summary>
        private void WriteConfigFilesStep(CommandContext context, TWizardContext initContext)
        {
            // Collapses whitespace runs into one space for one-line display and shows null as
            // 'null'. For example, a value 'a\n   b' prints as 'a b'.
            string Normalize(object s) => Regex.Replace((s?.ToString() ?? "null"), "\\s+", " ");

            context.ConfigFileWriter = GetConfigFileContent(initContext);

            // An unchanged file skips confirmation and saving entirely, including writing
            // credentials to the user config.
            if (!context.ConfigFileWriter.IsDirty)
            {
                _console.WriteLine("No changes were made to the configuration file.", TraceHighlight.Warning);
                return;
            }

            // Pauses before the summary, the same way as between numbered steps.
            MoveToNextStep();

            WriteSectionHeader("Saving updated configuration file");
            _console.WriteLine("");

            // A new file is shown in full. For an existing file only the applied changes are
            // listed, and the full content goes to the verbose trace.
            if (context.ConfigFileWriter.IsNew)
            {
                _console.WriteLine($"About to write to {initContext.ConfigFilePath}:");
                _console.WriteLine("");
                _console.WriteLine(context.ConfigFileWriter.FileContent, TraceHighlight.Sample);
            }
            else
            {
                _console.WriteLine($"About to update {initContext.ConfigFilePath}:");
                _console.WriteLine("");
                context.Tracer.LogVerbose("File content:" + Environment.NewLine + context.ConfigFileWriter.FileContent);
                _console.WriteLine("Changed settings:");

                foreach (var change in context.ConfigFileWriter.AppliedChanges)
                {
                    // Each change is reported as one of three kinds: deleted (the new value is the
                    // deletion marker), updated (it had an old value) or newly set. Trailing '^'
                    // characters are trimmed from the path for display, so 'configurationKey^'
                    // shows as 'configurationKey'.
                    if (change.NewValue == BelroDorConfigFileWriter.DeletedNodeValue)
                        _console.WriteBulletPoint($"'{change.ConfigPath.TrimEnd('^')}' deleted");
                    else if (change.OldValue != null)
                        _console.WriteBulletPoint($"'{change.ConfigPath.TrimEnd('^')}' updated from '{Normalize(change.OldValue)}' to '{Normalize(change.NewValue)}'");
                    else
                        _console.WriteBulletPoint($"'{change.ConfigPath.TrimEnd('^')}' set to '{Normalize(change.NewValue)}'");
                }
            }

            // Announced before the confirmation question, so one answer covers both writes.
            if (initContext.SaveCredentialsToUserConfig)
            {
                _console.WriteLine("");
                _console.WriteLine($"About to add credentials to {BelroDorConfigurationLoader.UserConfigFilePath}");
                _console.WriteLine("");
            }

            if (!_console.YesNoQuestion("Is this ok"))
                throw new UserInputCancelledException();

            if (!SaveFile(context.ConfigFileWriter))
                throw new ConfigWizardFailedException(ErrorCode.ConfigFileCannotBeSaved, "The configuration file cannot be saved.");

            // Credentials are written only after the main file saved without error. Their error
            // callback prints failures with the Failed highlight.
            if (initContext.SaveCredentialsToUserConfig)
                AddCredentialsToUserConfig(initContext, context);

            _console.WriteLine("Config file saved.", TraceHighlight.Success);

            // Hook for subclasses, called only after a successful save.
            WriteFinalSuccessMessage(context, initContext);
        }

        /// <summary>
        /// Does nothing by default.
        /// </summary>
        protected virtual void WriteFinalSuccessMessage(CommandContext context, TWizardContext wizardContext)
        {
        }

        /// <summary>
        /// Turns any exception from Save into a printed message and a false result.
        /// WriteConfigFilesStep then raises ConfigWizardFailedException.
        /// </summary>
        private bool SaveFile(BelroDorConfigFileWriter configFileWriter)
        {
            try
            {
                configFileWriter.Save();
                return true;
            }
            catch (Exception ex)
            {
                _console.WriteLine(ex.Message, TraceHighlight.Failed, 1);
                return false;
            }
        }

        /// <summary>
        /// Takes the product, project URL and user name from the wizard context. The returned
        /// writer is kept on the command context as UserSpecificConfigFileWriter.
        /// </summary>
        private void AddCredentialsToUserConfig(TWizardContext initContext, CommandContext context)
        {
            context.UserSpecificConfigFileWriter = BelroDorConfigFileWriter.AddCredentialsToUserConfig(initContext.Product, initContext.ProjectUrl, initContext.UserName, context.FileSystem, (ex) => _console.WriteLine("Unable to add credentials to user-config file: " + ex.Message, TraceHighlight.Failed));
        }

        /// <summary>
        /// Shorthands for building step conditions; And is All limited to two conditions.
        /// </summary>
        protected static IWizardStepCondition Not(IWizardStepCondition condition)
        {
            return new NegateCondition(condition);
        }

        protected static IWizardStepCondition All(params IWizardStepCondition[] conditions)
        {
            return new AllCondition(conditions);
        }

        protected static IWizardStepCondition And(IWizardStepCondition condition1, IWizardStepCondition condition2)
        {
            return new AllCondition(condition1, condition2);
        }

        /// <summary>
        /// Runs the step only when all of its conditions pass, so a step with no conditions always
        /// runs. The counter lives in the wizard context, so numbering continues across several
        /// ExecuteSteps calls and skipped steps leave no gaps. For example, if the second of three
        /// steps is skipped, the others show as Step 1 and Step 2. The first numbered step gets no
        /// pause before it.
        /// </summary>
        protected void ExecuteStep(WizardStepBase step, CommandContext context, TWizardContext wizardContext)
        {
            if (step.Conditions.All(c => c.CanExecute(context, wizardContext)))
            {
                int stepNo = ++wizardContext.ExecutedNumberedSteps;

                if (stepNo > 1)
                    MoveToNextStep();

                WriteSectionHeader($"Step {stepNo}: {step.Title}");
                _console.WriteLine("");
                step.Execute(context, wizardContext, _console);
            }
        }

        /// <summary>
        /// Waits for a key between sections. In test mode the prompt is still printed, but no key
        /// is read.
        /// </summary>
        protected void MoveToNextStep()
        {
            _console.WriteLine("Press any key to move to the next step. (next)", TraceHighlight.Normal, 0, false);
            if (!AppEnvironment.IsTestMode)
                _console.ReadKey();
            _console.WriteLine("");
            _console.WriteLine("");
        }

        /// <summary>
        /// Evaluates steps strictly in array order, so a step's conditions see settings written by
        /// earlier steps. For example, once SetupConfigurationKey writes 'configurationKey', a
        /// later ConfigPathMissingCondition on that path fails.
        /// </summary>
        protected void ExecuteSteps(CommandContext context, TWizardContext wizardContext, params WizardStepBase[] steps)
        {
            foreach (var step in steps)
                ExecuteStep(step, context, wizardContext);
        }

        /// <summary>
        /// Returns the existing key unchanged and without validating it, or else prompts for a new
        /// key and writes it. The key step and the remote scope step both call this, so once one of
        /// them has set the key, the other gets it back without asking again.
        /// </summary>
        protected static string EnsureConfigurationKey(TWizardContext wizardContext, IConsole console)
        {
            // Adapts CheckConfigurationKey's exception into validator form: null means the value
            // is valid, otherwise the exception message is returned.
            string ConfigurationKeyValidator(string configKeyValue)
            {
                try
                {
                    BelroDorConfiguration.CheckConfigurationKey(configKeyValue);
                    return null;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }

            var configKey = wizardContext.ConfigFileWriter.GetConfigValue<string>("configurationKey");

            if (configKey == null)
            {
                string defaultKey = GetConfigurationKeyDefaultValue(wizardContext);
                configKey = console.ReadValue($"Please specify a key that identifies this configuration within the Azure DevOps project ({BelroDorConfiguration.ConfigurationKeyHint})", defaultKey, ConfigurationKeyValidator);
                // Written with the '^' suffix on the path, which WriteConfigFilesStep trims when
                // it lists changes.
                wizardContext.ConfigFileWriter.SetConfigValue("configurationKey^", configKey);
            }

            return configKey;
        }

        private static string GetConfigurationKeyDefaultValue(TWizardContext wizardContext)
        {
            // The default key is the name of the config file's folder, reduced to letters, digits,
            // '.', '-' and '_'. If the path has no directory part, "BelroDor" is used. Example: a
            // config in "C:\My Project\belrodor.json" gives "MyProject".
            string defaultKey = Regex.Replace(Path.GetFileName(Path.GetDirectoryName(wizardContext.ConfigFilePath) ?? "BelroDor"), "[^a-zA-Z\\d\\.\\-_]", "");
            // Takes two bytes of a new GUID and joins them as decimal numbers; for example, bytes
            // 12 and 200 give '12200'. This part is 2 to 6 characters long.
            string randomTwoBytes = string.Join("", Guid.NewGuid().ToByteArray().Take(2));
            string suffix = "_config_";
            // Caps the whole key at 80 characters by shortening the folder part. Example: a
            // 75-character folder name plus the suffix (8) and '12200' (5) totals 88, so the
            // folder part is cut to 67 and the key ends up exactly 80 long.
            if (defaultKey.Length + suffix.Length + randomTwoBytes.Length > 80)
                defaultKey = defaultKey.Substring(0, 80 - randomTwoBytes.Length - suffix.Length);

            defaultKey += suffix + randomTwoBytes;
            return defaultKey;
        }

        /// <summary>
        /// A step with a title and the conditions ExecuteStep checks before running it. The
        /// conditions are copied into a list, so later changes to the passed array do not affect
        /// the step.
        /// </summary>
        protected abstract class WizardStepBase
        {
            public List<IWizardStepCondition> Conditions { get; }
            public string Title { get; }

            protected WizardStepBase(string title, params IWizardStepCondition[] conditions)
            {
                Conditions = conditions.ToList();
                Title = title;
            }

            /// <summary>
            /// Receives the console to prompt with. ExecuteStep passes the wizard's console after
            /// printing the numbered title.
            /// </summary>
            public abstract void Execute(CommandContext context, TWizardContext wizardContext, IConsole console);
        }

        /// <summary>
        /// Offered only while 'configurationKey' is missing. For a new config file the key is
        /// requested straight away. For an existing file the user may decline first, which leaves
        /// the setting unset and records no telemetry.
        /// </summary>
        protected class SetupConfigurationKey : WizardStepBase
        {
            public SetupConfigurationKey() : base("Setup Configuration Key", new ConfigPathMissingCondition("configurationKey"))
            {
            }

            public override void Execute(CommandContext context, TWizardContext wizardContext, IConsole console)
            {
                console.WriteLine("The configuration key identifies the BelroDor configuration within the Azure DevOps project. It is used to identify which configuration has initiated the different changes on the remote server.");
                console.WriteLine("Changing the key after the configuration has been used for synchronization might cause synchronization conflicts that have to be resolved interactively.");

                if (!wizardContext.ConfigFileWriter.IsNew)
                {
                    console.WriteLine("Specifying a configuration key is optional, but recommended.");
                    if (!console.YesNoQuestion("Do you want to set a configuration key now"))
                    {
                        console.WriteLine("No configuration key has been configured.", TraceHighlight.Warning);
                        console.WriteLine("");
                        return;
                    }
                }

                string configKey = EnsureConfigurationKey(wizardContext, console);
                // Telemetry is recorded only after a key has been ensured.
                TelemetryServiceEvents.TrackConfigWizardFeatureSetup(TelemetryService.Instance, "conf_key");

                console.WriteLine("");
                console.WriteLine($"Configuration key has been set to '{configKey}'", TraceHighlight.Success);
                console.WriteLine("");
            }
        }

        /// <summary>
        /// Offered only while 'remote/scope' is missing. The menu depends on the product, and the
        /// chosen option text decides which settings are written.
        /// </summary>
        protected class SetupRemoteScope : WizardStepBase
        {
            public SetupRemoteScope() : base("Setup remote scope", new ConfigPathMissingCondition("remote/scope"))
            {
            }

            public override void Execute(CommandContext context, TWizardContext wizardContext, IConsole console)
            {
                string preText = wizardContext.ConfigFileWriter.IsNew
                    ? "Consider configuring a 'remote scope'."
                    : "BelroDor detected that you do not have a 'remote scope' configured.";

                console.WriteLine($"{preText} Remote scope is a piece of information in Azure DevOps that is used to detect if a local test case has been removed.");
                console.WriteLine("Configuring a remote scope is optional, but if it is not specified BelroDor will not be able to detect removed local test cases and could not mark the related Test Cases and remove them from the suite hierarchies.");
                console.WriteLine("");

                // The default is 1-based. For a new file it is option 2, the first 'Yes' choice:
                // managedQuery on Azure DevOps, tag on Jira. For an existing file it is option 1,
                // 'Not now'.
                int defaultOption = wizardContext.ConfigFileWriter.IsNew ? 2 : 1;
                List<string> options = new List<string>();

                options.Add("Not now. I accept that BelroDor will not be able to detect removed local test cases.");
                switch (context.Settings.Product)
                {
                    case BelroDorProduct.BelroDorForAzureDevOps:
                        options.AddRange(new[]
                        {
                            "Yes, configure a 'managedQuery' remote scope that stores the information in a shared query within the '.BelroDor.Internal' folder. (recommended)",
                            "Yes, configure a 'testSuite' remote scope that stores the information in a single Test Suite that is managed by BelroDor and you cannot include additional Test Cases to it. The Suite cannot be reused for other BelroDor configurations.",
                            "Yes, configure a 'tag' remote scope that uses a tag 'belrodor:<configuration-key>' to know if a Test Case was managed by BelroDor."
                        });
                        break;
                    case BelroDorProduct.BelroDorForJira:
                        options.AddRange(new[]
                        {
                            "Yes, configure a 'tag' remote scope that uses a tag 'belrodor:<configuration-key>' to know if a Test Case was managed by BelroDor."
                        });
                        break;
                }

                // Options are shown one per line; the returned number is the 1-based position in
                // the options list.
                int selection = console.ChooseFromValuesInLinesQuestion("Do you want to setup a remote scope?", options.ToArray(), defaultOption);

                // The answer is converted back to the option text, and the case labels repeat the
                // menu texts word for word, so a text must be changed in both places together.
                switch (options[selection - 1])
                {
                    case "Not now. I accept that BelroDor will not be able to detect removed local test cases.":
                        console.WriteLine("No remote scope has been configured.", TraceHighlight.Warning);
                        console.WriteLine("");
                        return;
                    case "Yes, configure a 'managedQuery' remote scope that stores the information in a shared query within the '.BelroDor.Internal' folder. (recommended)":
                        // managedQuery and tag both ensure a configuration key exists, prompting
                        // if needed, before the type is written. testSuite does not.
                        EnsureConfigurationKey(wizardContext, console);
                        wizardContext.ConfigFileWriter.SetConfigValue("remote/scope/type", "managedQuery");
                        TelemetryServiceEvents.TrackConfigWizardFeatureSetup(TelemetryService.Instance, "rem_scope", "managedQuery");
                        break;
                    case "Yes, configure a 'testSuite' remote scope that stores the information in a single Test Suite that is managed by BelroDor and you cannot include additional Test Cases to it. The Suite cannot be reused for other BelroDor configurations.":
                        // testSuite asks for the plan and the suite path and writes both under
                        // remote/scope/testSuite.
                        string testPlan = console.ReadValue("The name of the Test Plan for the suite");
                        string suitePath = console.ReadValue("The path of the suite within the plan (e.g. BelroDor Suites / Remote Scope");
                        wizardContext.ConfigFileWriter.SetConfigValue($"remote/scope/type", "testSuite");
                        wizardContext.ConfigFileWriter.SetConfigValue($"remote/scope/testSuite/testPlan", testPlan);
                        wizardContext.ConfigFileWriter.SetConfigValue($"remote/scope/testSuite/path", suitePath);
                        TelemetryServiceEvents.TrackConfigWizardFeatureSetup(TelemetryService.Instance, "rem_scope", "testSuite");
                        break;
                    case "Yes, configure a 'tag' remote scope that uses a tag 'belrodor:<configuration-key>' to know if a Test Case was managed by BelroDor.":
                        EnsureConfigurationKey(wizardContext, console);
                        wizardContext.ConfigFileWriter.SetConfigValue($"remote/scope/type", "tag");
                        TelemetryServiceEvents.TrackConfigWizardFeatureSetup(TelemetryService.Instance, "rem_scope", "tag");
                        break;
                }

                // Printed for every 'Yes' choice. The scope itself is established only by a later
                // push.
                console.WriteLine("Remote scope has been configured. Please make sure you perform a BelroDor 'push' to establish the remote scope.", TraceHighlight.Success);
                console.WriteLine("");
            }
        }

        /// <summary>
        /// Azure DevOps only. Lets the user append any number of hierarchies, with prompts and
        /// examples built from the local project's files.
        /// </summary>
        protected class SetupHierarchies : WizardStepBase
        {
            /// <summary>
            /// Stays null until the first hierarchy is configured, then is reused for every further
            /// hierarchy in this step instance. Answering no to the first question never loads the
            /// project.
            /// </summary>
            private ProjectSamples _projectSamples;

            public SetupHierarchies() : base("Setup Test Case hierarchies", ProductCondition.BelroDorForAzureDevOps)
            {
            }

            /// <summary>
            /// Example values taken from the project, with fallbacks such as 'My folder' and
            /// 'Sample Feature' when no project could be loaded.
            /// </summary>
            private class ProjectSamples
            {
                public ISyncProject Project { get; set; }
                public string[] SourceFiles { get; set; }
                public string[] SourceFileFolders { get; set; }
                public string LongestFolder { get; set; }
                public string LongestSourceFile { get; set; }
                public string LongestSourceFileFolder { get; set; }
                public string FeatureName { get; set; }
                public string CommonRootFolder { get; set; }
            }

            /// <summary>
            /// Any failure while resolving the loader or loading the project yields null, and
            /// callers then fall back to the sample values.
            /// </summary>
            private ISyncProject TryLoadingBddProject(CommandContext context)
            {
                try
                {
                    var syncProjectResolver = context.ObjectContainer.Resolve<SyncProjectLoaderProvider>();
                    var loaderContext = new SyncProjectLoaderArgs(context);
                    var syncProjectLoader = syncProjectResolver.GetService(loaderContext, true);
                    return syncProjectLoader.LoadProject(loaderContext);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Reads the feature title from the first line that starts with 'Feature:'; Multiline
            /// makes ^ match at the start of every line. For 'Feature: Pricing rules' it returns
            /// 'Pricing rules'. A missing file, no match or any error returns null.
            /// </summary>
            private string TryGetFeatureName(string path, CommandContext context)
            {
                try
                {
                    var fileSystem = context.ObjectContainer.Resolve<IFileSystem>();
                    string filePath = Path.Combine(context.Settings.Configuration.BaseFolder, path);
                    if (!fileSystem.File.Exists(filePath))
                        return null;

                    var match = Regex.Match(fileSystem.File.ReadAllText(filePath), @"^Feature:\s*(?<name>.+)", RegexOptions.Multiline);
                    if (!match.Success)
                        return null;

                    return match.Groups["name"].Value.Trim();
                }
                catch
                {
                    return null;
                }
            }

            private ProjectSamples LoadProjectSamples(CommandContext context)
            {
                var projectSamples = new ProjectSamples();
                projectSamples.Project = TryLoadingBddProject(context);
                // Without a project, the file and folder lists are empty arrays rather than null,
                // so later Length checks need no null test.
                projectSamples.SourceFiles = projectSamples.Project?.SourceReferences
                    .Select(f => f.ProjectRelativePath)
                    .PathOrderBy().ToArray() ?? Array.Empty<string>();
                // Files without a folder contribute '', so the project root counts as one folder.
                projectSamples.SourceFileFolders = projectSamples.SourceFiles.Select(s => s.GetFolder() ?? "").Distinct()
                    .PathOrderBy().ToArray();
                // The longest entries serve as the example values in prompts. An empty result,
                // from no folders or from the root only, falls back to 'My folder'.
                projectSamples.LongestFolder = projectSamples.SourceFileFolders.OrderByDescending(f => f.Length).FirstOrDefault();
                if (string.IsNullOrEmpty(projectSamples.LongestFolder))
                    projectSamples.LongestFolder = "My folder";
                projectSamples.LongestSourceFile = projectSamples.SourceFiles.OrderByDescending(f => f.Length).FirstOrDefault() ?? "My folder\\Sample.feature";
                projectSamples.LongestSourceFileFolder = projectSamples.LongestSourceFile.GetFolder();
                if (string.IsNullOrEmpty(projectSamples.LongestSourceFileFolder))
                    projectSamples.LongestSourceFileFolder = "My folder";
                // The feature name is read from the longest source file. When that fails,
                // including for the fallback sample path, it becomes 'Sample Feature'.
                projectSamples.FeatureName = TryGetFeatureName(projectSamples.LongestSourceFile, context) ?? "Sample Feature";
                // Character-wise common prefix of all folders; the seed is null, so the first
                // folder starts the prefix. 'src/Features/A' and 'src/Features/B' give
                // 'src/Features/', while 'src/Feat1' and 'src/Feat2' give 'src/Feat'. No folders
                // gives '', and any root-level file ('') also makes it ''.
                projectSamples.CommonRootFolder = projectSamples.SourceFileFolders.Aggregate((string)null, (common, folder) => common == null ? folder : new string(common.Zip(folder, (c1, c2) => (c1, c2)).TakeWhile(c => c.c1 == c.c2).Select(c => c.c1).ToArray())) ?? "";
                return projectSamples;
            }

            /// <summary>
            /// Loops until the user answers no (the default) or ConfigureHierarchy returns false.
            /// The array size is re-read after each hierarchy, so the next one is written at the
            /// next free index.
            /// </summary>
            public override void Execute(CommandContext context, TWizardContext wizardContext, IConsole console)
            {
                // Counts existing hierarchies so the first new one is appended after them.
                int existingHierarchyCount = wizardContext.ConfigFileWriter.GetArraySize("hierarchies");

                console.WriteLine("Test Case hierarchies are hierarchical structures of Test Suites in order to organize the Test Cases in Azure DevOps easier.");
                console.WriteLine("Hierarchies are optional, but if you have a complex structure of Test Cases, it is recommended to configure hierarchies to organize them.");
                console.WriteLine("");
                console.WriteLine("BelroDor can help you to build up complex hierarchies using predefined hierarchy types or you can configure an arbitrary structure using the 'custom' hierarchy type.");
                console.WriteLine("You can configure a hierarchy now or invoke 'belrodor upgrade' later to configure one.");
                if (existingHierarchyCount > 0)
                    console.WriteLine($"You have already configured {existingHierarchyCount} hierarchies.");

                while (true)
                {
                    if (!console.YesNoQuestion("Do you want to configure " + (existingHierarchyCount == 0 ? "a" : "another") + " hierarchy now", false))
                        break;

                    if (!ConfigureHierarchy(context, wizardContext, console, existingHierarchyCount))
                        break;

                    existingHierarchyCount = wizardContext.ConfigFileWriter.GetArraySize("hierarchies");
                }

                console.WriteLine("");
            }

            /// <summary>
            /// Writes one hierarchy at hierarchies[hierarchyIndex]; passing the current array size
            /// appends it. Returns false without writing anything when the user picks the last,
            /// 'cannot decide' option, which is also the default.
            /// </summary>
            private bool ConfigureHierarchy(CommandContext context, TWizardContext wizardContext, IConsole console, int hierarchyIndex)
            {
                if (_projectSamples == null)
                    _projectSamples = LoadProjectSamples(context);

                // Suite counts for the hints: one suite per distinct folder for 'folders', one per
                // source file for the two file-based types.
                string folderSample = _projectSamples.SourceFileFolders.Length > 0
                    ? $". In your project, if you include all tests to the hierarchy, this would create {_projectSamples.SourceFileFolders.Length} Test Suites"
                    : "";
                string folderName = $", e.g. '{_projectSamples.LongestFolder.Replace("\\", "/")}'";
                string folderFileSample = _projectSamples.SourceFiles.Length > 0
                    ? $". In your project, if you include all tests to the hierarchy, this would create {_projectSamples.SourceFiles.Length} Test Suites"
                    : "";
                string folderFileName = $", e.g. '{(_projectSamples.LongestSourceFile.GetFolder() ?? "").Combine(_projectSamples.LongestSourceFile.GetNameWithoutExtension()).NormalizePath()}'";
                string documentNameName = $", e.g. '{_projectSamples.LongestSourceFileFolder.Combine(_projectSamples.FeatureName).NormalizePath()}'";
                // Each entry pairs the type name used for the config with its menu text. The
                // empty-named entry is the cancel choice and must stay last, because the code
                // below recognizes it by position.
                var hierarchyOptions = new[]
                {
                    ("Folders", $"'folders' - establishes a Test Suite hierarchy mirroring the folder structure of your local documents{folderSample}{folderName}."),
                    ("FoldersAndFiles", $"'foldersAndFiles' - establishes a Test Suite hierarchy mirroring the folder and file structure (without file extension) of your local documents{folderFileSample}{folderFileName}."),
                    ("FoldersAndDocumentNames", $"'foldersAndDocumentNames' - Similar to 'foldersAndFiles', but uses the test document name (e.g. feature title) instead of the file name where available{folderFileSample}{documentNameName}."),
                    ("Levels", "'levels' - establishes a Test Suite hierarchy by specifying how the Test Suite names at the different levels should be calculated based on local test case expressions. For example if your scenarios are tagged with '@component:Pricing', '@component:Reporting', '@smoke' and '@regression', you can use 'Pricing' and 'Reporting' as top level Test Suites and 'Smoke Tests' and 'Regression Tests' as second level (e.g. 'Pricing/Smoke Tests')."),
                    ("Tag", $"'tag' - establishes a Test Suite hierarchy based on the hierarchy path specified for each tests with tags. E.g. '@testSuite:Pricing/Smoke'."),
                    ("Single", $"'single' - adds selected Test Cases to a single Test Suite based on a condition. E.g. create a 'High Priority Tests' Test Suite from the tests tagged with @high."),
                    ("Custom", "'custom' - establishes a Test Suite hierarchy by listing all Test Suites and specify a condition for each to select which Test Cases to add to the Test Suite."),
                    ("", "I cannot decide. Let's configure a hierarchy another time.")
                }.ToArray();

                int selectedHierarchyType = console.ChooseFromValuesInLinesQuestion("Which hierarchy type you would like to use?", hierarchyOptions.Select(ht => ht.Item2).ToArray(), hierarchyOptions.Length);
                if (selectedHierarchyType == hierarchyOptions.Length)
                {
                    console.WriteLine("No hierarchy has been configured.", TraceHighlight.Warning);
                    console.WriteLine("");
                    return false;
                }

                // The menu answer is 1-based. The type name also serves as the default hierarchy
                // name, and it goes through ToCamelCase before being written as the type.
                string hierarchyType = hierarchyOptions[selectedHierarchyType - 1].Item1;
                string hierarchyName = console.ReadValue("Please specify a name for the hierarchy (used to refer to it when publishing test results)", hierarchyType);
                wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/name", hierarchyName);
                wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/type", hierarchyType.ToCamelCase());

                // The Test Plan is asked for every type. For 'Single' it is stored under node
                // instead of root, in the switch below.
                string testPlan = console.ReadValue("Please specify the name of the Test Plan where the hierarchy should be created (you can use the ID as well in '#1234' format)");
                if (hierarchyType != "Single")
                {
                    wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/root/testPlan", testPlan);
                    string suitePath = console.ReadValue("Please specify the path of the root Test Suite where the hierarchy should be created (e.g. 'BelroDor Suites / My Hierarchy'; use '/' to use the Test Plan as root)", hierarchyName);
                    wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/root/path", suitePath);
                }

                switch (hierarchyType)
                {
                    case "Folders":
                    case "FoldersAndFiles":
                    case "FoldersAndDocumentNames":
                        // Defaults to the common root folder of the project's tests, or '.' when
                        // there is none. An answer of '.' writes no skipFolderPrefix.
                        string prefix = console.ReadValue("Please specify a folder prefix to skip in the hierarchy (e.g. 'src\\Features'; use '.' to keep the entire project-relative path)", string.IsNullOrEmpty(_projectSamples.CommonRootFolder) ? "." : _projectSamples.CommonRootFolder);
                        if (prefix != ".")
                            wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/skipFolderPrefix", prefix);
                        break;
                    case "Levels":
                        // Levels writes fixed sample levels that the user is told to edit in the
                        // file.
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/levels[0]/condition", "@component:*");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/levels[1]/conditionalName/@smoke", "Smoke Tests");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/levels[1]/conditionalName/@regression", "Regression Tests");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/levels[2]/condition", "@priority:*");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/levels[2]/name", "Priority {1}");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/levels[2]/onNotMatching", "customName");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/levels[2]/nameForNotMatching", "Priority Normal");
                        console.WriteLine("Sample hierarchy level configurations have been added to the configuration. Please check the updated configuration file and update them accordingly.");
                        break;
                    case "Tag":
                        // Tag stores only the tag prefix, with 'testSuite' as the default.
                        string tagName = console.ReadValue("Please specify the tag prefix to use for the hierarchy (e.g. 'testSuite' if you have tags like '@testSuite:Pricing/Smoke')", "testSuite");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/tagPrefix", tagName);
                        break;
                    case "Single":
                        // Single defaults its suite path to the hierarchy name and stores the path
                        // and the plan under node.
                        string singlePath = console.ReadValue("Please specify the path of the Test Suite where the Test Cases should be added (e.g. 'BelroDor Suites / High Priority Tests')", hierarchyName);
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/node/path", singlePath);
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/node/testPlan", testPlan);
                        break;
                    case "Custom":
                        // Custom writes two fixed sample nodes that the user is told to edit in
                        // the file.
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/nodes[0]/path", "Pricing");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/nodes[0]/condition", "@pricing");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/nodes[1]/path", "BackOffice/Reporting");
                        wizardContext.ConfigFileWriter.SetConfigValue($"hierarchies[{hierarchyIndex}]/nodes[1]/condition", "@reporting");
                        console.WriteLine("Sample custom hierarchy configurations have been added to the configuration. Please check the updated configuration file and update them accordingly.");
                        break;
                }

                console.WriteLine("");
                return true;
            }
        }
    }
}

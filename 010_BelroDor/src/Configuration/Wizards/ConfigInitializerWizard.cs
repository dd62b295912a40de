/*
 * Runs an interactive console wizard that builds a new configuration file. It first greets the
 * user and checks whether the target file may be overwritten, then executes a fixed sequence of
 * setup steps. Each step writes values into the ConfigFileWriter held by the shared
 * InitializeConfigContext. The remote-connection step reads and validates the project URL and can
 * test a live connection: it changes context.Settings.Configuration in place and runs the resolved
 * check and connect tasks, remembering whether the credentials came from the user-config file. The
 * step tied to BelroDorForJira asks for a TCM solution and its field names, and
 * GetConfigFileContent copies two header values under '^'-suffixed keys before returning the
 * writer.
 */
using System;
using System.Text.RegularExpressions;
using BelroDor.Integration.Authentication;
using BelroDor.Shared;
using BelroDor.Synchronization;
using BelroDor.Tasks;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Configuration.Wizards
{
    /// <summary>
    /// Supplies the ConfigWizardBase overrides for an InitializeConfigContext; Run itself is
    /// inherited from the base class.
    /// </summary>
    public class ConfigInitializerWizard : ConfigWizardBase<InitializeConfigContext>
    {
        public ConfigInitializerWizard(IConsole console) : base(console)
        {
        }

        /// <summary>
        /// Hands the command context and its InitializeConfigContext to the inherited Run.
        /// </summary>
        public void InitializeConfig(CommandContext context)
        {
            Run(context, context.InitializeConfigContext);
        }

        /// <summary>
        /// The order matters: the overwrite check runs before any step writes to the config writer,
        /// and answering no throws UserInputCancelledException, so no step runs. The method returns
        /// true once every step has executed. The shown steps report failure by throwing rather
        /// than by returning false.
        /// </summary>
        protected override bool PerformSteps(CommandContext context, InitializeConfigContext initContext)
        {
            WelcomeStep(initContext);
            CheckConfigOverrideStep(context, initContext);

            ExecuteStep(new SetupConfigurationKey(), context, initContext);
            ExecuteStep(new SetupRemoteConnection(), context, initContext);
            ExecuteStep(new SetupJiraRemoteDetails(), context, initContext);
            ExecuteStep(new SetupRemoteScope(), context, initContext);
            ExecuteStep(new SetupHierarchies(), context, initContext);
            return true;
        }

        protected override void LoadCompatibilityVersion(CommandContext context, InitializeConfigContext wizardContext)
        {
            // A new configuration starts at the lowest version of the product's compatibility
            // range (MinInclusive).
            wizardContext.CompatibilityVersion = AppEnvironment.ProductCompatibilityVersion.MinInclusive;
        }

        protected override void InitializeConfigFile(CommandContext context, InitializeConfigContext wizardContext)
        {
            // The steps write their answers into this writer, so it must exist before they run.
            wizardContext.ConfigFileWriter = BelroDorConfigFileWriter.Create(wizardContext.ConfigFilePath, wizardContext.Product, context.FileSystem, null, false);
        }

        private void WelcomeStep(InitializeConfigContext initContext)
        {
            WriteSectionHeader("Welcome to the BelroDor configuration wizard!");
            _console.WriteLine("");
            _console.WriteLine("The wizard will help to generate an initial version of the BelroDor configuration file with the most important settings. " +
                               "You can change or extend the settings by modifying the generated configuration file. You can review all configuration setting at https://help.example/config.");
            _console.WriteLine("");
            _console.WriteLine("The configuration will be saved to:");
            _console.WriteLine(initContext.ConfigFilePath, TraceHighlight.Hint, 1);
            WriteGeneralInstructions();
        }

        private void CheckConfigOverrideStep(CommandContext context, InitializeConfigContext initContext)
        {
            // The question appears only when the file already exists. Its default answer is no,
            // and declining throws UserInputCancelledException, which aborts the whole wizard.
            if (context.FileSystem.File.Exists(initContext.ConfigFilePath))
            {
                _console.WriteLine("The configuration file already exists.", TraceHighlight.Warning);
                if (!_console.YesNoQuestion("Do you want to overwrite the file", false))
                {
                    throw new UserInputCancelledException();
                }
            }
        }

        protected override BelroDorConfigFileWriter GetConfigFileContent(InitializeConfigContext initContext)
        {
            // Copies the current compatibilityVersion and $schema values, read back from the
            // writer itself, to the same key names with a '^' suffix.
            initContext.ConfigFileWriter.SetConfigValue("compatibilityVersion^", initContext.ConfigFileWriter.GetConfigValue<string>("compatibilityVersion"));
            initContext.ConfigFileWriter.SetConfigValue($"$schema^", initContext.ConfigFileWriter.GetConfigValue<string>("$schema"));
            return initContext.ConfigFileWriter;
        }

        private class SetupRemoteConnection : WizardStepBase
        {
            public SetupRemoteConnection() : base("Setup remote connection")
            {
            }

            /// <summary>
            /// The URL is read first because CheckConnect applies initContext.ProjectUrl to the
            /// live settings. The remote keys are written only after the check, and a failed check
            /// throws, so on failure those keys are never written.
            /// </summary>
            public override void Execute(CommandContext context, InitializeConfigContext wizardContext, IConsole console)
            {
                wizardContext.ProjectUrl = ReadProjectUrl(wizardContext, console);
                CheckConnectStep(context, wizardContext, console);
                FlushFileChanges(wizardContext);
                console.WriteLine("");
            }

            private string ReadProjectUrl(InitializeConfigContext initContext, IConsole console)
            {
                // Each product builds ProjectUrl differently; any product other than the two
                // listed throws NotSupportedException.
                switch (initContext.Product)
                {
                    case BelroDorProduct.BelroDorForAzureDevOps:
                        return console.ReadValue("Azure DevOps project URL", initContext.ProjectUrl, CheckProjectUrl).TrimEnd('/');
                    case BelroDorProduct.BelroDorForJira:
                        string serverUrl = null;
                        string project = null;
                        // An existing URL is split into server and project so both parts can be
                        // offered as defaults; with no URL, both defaults stay null.
                        if (initContext.ProjectUrl != null)
                        {
                            SharedBelroDorServices.ParseTfsProjectUrl(initContext.ProjectUrl, out serverUrl, out project);
                        }
                        serverUrl = console.ReadValue("Jira Server base URL (e.g. https://yourcompany.atlassian.net/, http://myjiraserver:9090/)", serverUrl, CheckJiraServerUrl);
                        project = console.ReadValue("Jira project key", project, CheckJiraProjectKey);
                        return serverUrl.TrimEnd('/') + "/" + project;
                    default:
                        throw new NotSupportedException();
                }
            }

            private string CheckProjectUrl(string value)
            {
                if (!Regex.IsMatch(value, @"^https?:\/\/[^\s:\/?]+(\:\d+)?(\/[^?\/]+){1,3}\/?$"))
                {
                    return "Invalid project URL. Please specify the project URL that you use to access the project in your browser. See more information about project URL at https://help.example/projurl.";
                }
                return null;
            }

            private string CheckJiraServerUrl(string value)
            {
                if (!Regex.IsMatch(value, @"^https?:\/\/[^\s:\/?]+(\:\d+)?(\/[^?\/]+){0,2}\/?$"))
                {
                    return "Invalid server URL. Please specify the Jira server base URL that you use to access the Jira. E.g. https://yourcompany.atlassian.net/, http://myjiraserver:9090/";
                }
                return null;
            }
            private string CheckJiraProjectKey(string value)
            {
                // \w+ allows only letters, digits and underscores: 'PRJ01' passes, while 'PRJ-01'
                // or an empty key fails.
                if (!Regex.IsMatch(value, @"^\w+$"))
                {
                    return "Invalid Jira project key. Please specify the Jira project key that you can see in the URL when you access the project, e.g. PRJ01";
                }
                return null;
            }

            private void FlushFileChanges(InitializeConfigContext initContext)
            {
                // BelroDorForAzureDevOps stores the whole URL. BelroDorForJira stores server and
                // project under separate keys, parsed back out of the combined URL. Any other
                // product writes no remote URL keys.
                switch (initContext.Product)
                {
                    case BelroDorProduct.BelroDorForAzureDevOps:
                        initContext.ConfigFileWriter.SetConfigValue("remote/projectUrl", initContext.ProjectUrl);
                        break;
                    case BelroDorProduct.BelroDorForJira:
                        SharedBelroDorServices.ParseTfsProjectUrl(initContext.ProjectUrl, out var serverUrl, out var project);
                        initContext.ConfigFileWriter.SetConfigValue("remote/serverUrl", serverUrl);
                        initContext.ConfigFileWriter.SetConfigValue("remote/project", project);
                        break;
                }
                // The user name goes into the project configuration only when SaveUserName is set;
                // its value comes from the prompt in CheckConnect.
                if (initContext.SaveUserName)
                {
                    initContext.ConfigFileWriter.SetConfigValue("remote/user", initContext.UserName);
                }
            }
            
            private void CheckConnectStep(CommandContext context, InitializeConfigContext initContext, IConsole console)
            {
                
                // The default answer is yes only when Environment.UserInteractive is true.
                // Skipping the check leaves SaveCredentialsToUserConfig unchanged.
                if (console.YesNoQuestion("Do you want to check connection", Environment.UserInteractive))
                {
                    bool connectSucceed = CheckConnect(initContext, context, console);
                    // A retry is offered only when the first attempt used user-config credentials.
                    // The retry passes useUserConfig false, so CheckConnect skips the user-config
                    // file and prompts for credentials.
                    if (!connectSucceed && initContext.CredentialsResolvedFromUserConfig && console.YesNoQuestion("Connecting with user-config credentials failed. Do you want to specify the credentials and retry", true))
                    {
                        connectSucceed = CheckConnect(initContext, context, console, false);
                    }                    
                    
                    // If the connection still fails after the optional retry, the wizard ends with
                    // ConfigWizardFailedException and WizardConnectionFailed.
                    if (!connectSucceed)
                    {
                        console.WriteLine("Connection failed.", TraceHighlight.Error, 1);
                        throw new ConfigWizardFailedException(ErrorCode.WizardConnectionFailed, "Connection failed.");
                    }

                    console.WriteLine("Connection was successful.", TraceHighlight.Success, 1);
                    
                    // Saving to the user-config file is offered only for credentials typed during
                    // this run. The label reads 'PAT' when the resolved authentication is
                    // PatSettings, otherwise 'user name'.
                    if(!initContext.CredentialsResolvedFromUserConfig)
                    {
                        var authName = context.Settings.AsSyncSettings().Authentication is PatSettings ? "PAT" : "user name";
                        console.WriteLine($"You can save the {authName} to a user-specific configuration file so that the credentials are not included in the project configuration. " +
                                          $"The user-config file is located at '{BelroDorConfigurationLoader.UserConfigFilePath}'.");
                        initContext.SaveCredentialsToUserConfig = console.YesNoQuestion($"Do you want to save the {authName} to the user-config file", false);
                    }
                }                
            }

            /// <summary>
            /// Returns true only when the remote settings resolve and RemoteConnectTask completes;
            /// BelroDor configuration or BelroDor exceptions print their message and return false.
            /// It changes context.Settings.Configuration in place and can be called twice in one
            /// run.
            /// </summary>
            private bool CheckConnect(InitializeConfigContext initContext, CommandContext context, IConsole console, bool useUserConfig = true)
            {
                var config = context.Settings.Configuration;
                // The first call snapshots the original remote settings. A retry restores
                // config.Remote from that snapshot, so values loaded from user config in the
                // earlier attempt don't carry over.
                if (initContext.InitialConnectSettings == null)
                {
                    initContext.InitialConnectSettings = config.Remote.CloneConnectSettings();
                }
                else
                {
                    config.Remote = initContext.InitialConnectSettings.CloneConnectSettings();
                }
                config.Jira ??= new JiraConfiguration();
                config.Jira.TcmSolution = JiraTcmSolution.Dummy; //not yet know. Do not load issue types from the server.
                
                var checkTask = (CheckConfigurationTask)context.ObjectContainer.Resolve<ICheckConfigurationTask>();
                // When useUserConfig is true and the user-config file exists, its values are
                // loaded over the current configuration. The wizard's URL is then put back before
                // the remote configuration is resolved.
                if (useUserConfig && context.FileSystem.File.Exists(BelroDorConfigurationLoader.UserConfigFilePath))
                {
                    var configurationLoader = new BelroDorConfigurationLoader(new BelroDorFileSystemActions(context.FileSystem));
                    configurationLoader.LoadSingle(BelroDorConfigurationLoader.UserConfigFilePath, config);
                    // User config might override the project URL from the current initContext.
                    // We need to set it back.
                    config.Remote.ProjectUrl = initContext.ProjectUrl;
                    checkTask.ResolveRemoteConfiguration(context);                    
                    
                }
                else
                {
                    config.Remote.ProjectUrl = initContext.ProjectUrl;
                }               

                // True whenever a user is set at this point, whether it came from the user-config
                // file or from the cloned settings. When false, the prompt's answer becomes both
                // UserName and the live remote user.
                initContext.CredentialsResolvedFromUserConfig = config.Remote.User != null;
                if (initContext.CredentialsResolvedFromUserConfig)
                {
                    console.WriteLine($"Loading credentials from user-config ({BelroDorConfigurationLoader.UserConfigFilePath})...");
                }
                else
                {
                    TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "interact_cons");
                    var prompt = "User name";
                    // Any product other than the two listed keeps the generic 'User name' prompt.
                    switch (initContext.Product)
                    {
                        case BelroDorProduct.BelroDorForAzureDevOps:
                            prompt = "Azure DevOps personal access token (PAT) or user name";
                            break;
                        case BelroDorProduct.BelroDorForJira:
                            prompt = "Jira user name or user email address";
                            break;
                    }
                    initContext.UserName = console.ReadValue(prompt, null);            
                    config.Remote.User = initContext.UserName;
                }

                try
                {
                    // Only BelroDor configuration and BelroDor errors are reported as a failed
                    // attempt; any other exception propagates out of the wizard.
                    checkTask.ResolveRemoteSettings(context, false);
                    if (!initContext.CredentialsResolvedFromUserConfig)
                    {
                        TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "interact_cons");
                    }
                    context.Tracer.LogVerbose($"Ignoring certificate errors for thumbprint: {config.Remote.IgnoreCertificateErrorsForThumbprint}");
                    // A task result other than Completed counts as a failed connection without
                    // raising an exception.
                    if (context.ObjectContainer.Resolve<RemoteConnectTask>().Perform(context) != TaskResult.Completed)
                        return false;
                }
                catch (Exception exc) when (exc is BelroDorConfigurationException || exc is BelroDorException)
                {
                    console.WriteLine(exc.GetMessageDeep(), TraceHighlight.Error, 1);
                    return false;
                }
                
                return true;
            }
        }
        
        
        
        private class SetupJiraRemoteDetails : WizardStepBase
        {
            /// <summary>
            /// ProductCondition.BelroDorForJira ties this step to that product.
            /// </summary>
            public SetupJiraRemoteDetails() : base("Setup Jira remote details", 
                ProductCondition.BelroDorForJira)
            {
            }

            public override void Execute(CommandContext context, InitializeConfigContext wizardContext, IConsole console)
            {
                console.WriteLine("BelroDor synchronizes the BDD scenarios to Test Cases. Test Cases and their steps can be represented in " +
                                  "different ways, depending on how your Jira project is customized for Test Case Management (TCM). " +
                                  "BelroDor supports different TCM customization styles that you need to choose from. " +
                                  "If your TCM solution is not in the list, please contact us at support@vendor.example so that we can help.",
                    TraceHighlight.Hint);
                console.WriteLine("Available Test Case Management customization solutions:", TraceHighlight.Hint);
                console.WriteBulletPoint("'JiraTcmCustomization' - This solution works with any Jira project. " +
                                         "You need to add a custom issue type to store the Test Cases (e.g. 'Test Case') " +
                                         "and a custom field in the issue type to store the Test Case steps as formatted text " +
                                         "(e.g. 'Test Case Steps'). " +
                                         "Optionally you can also define a custom field for storing the scenario in Gherkin format as well.",
                                         TraceHighlight.Hint, 1, true);
                console.WriteBulletPoint("'ZephyrScale' - Configure BelroDor to work with Jira projects using the Zephyr Scale " +
                                         "extension app (formerly Test Management for Jira, TM4J).", 
                    TraceHighlight.Hint, 1, true);
                console.WriteBulletPoint("'Xray' - Coming soon. Configure BelroDor to work with Jira projects using the Xray extension app. " +
                                         "Contact us at support@vendor.example for planned availability.",
                    TraceHighlight.Hint, 1, true);
                console.WriteBulletPoint("'ZephyrSquad' - Coming soon. Configure BelroDor to work with Jira projects using the Zephyr Squad " +
                                         "extension app (formerly Zephyr for Jira). Contact us at support@vendor.example for planned availability.", 
                    TraceHighlight.Hint, 1, true);
                console.WriteLine("For trying out BelroDor for Jira, you can choose 'JiraTcmCustomization' as the TCM solution, " +
                                  "'Bug' (or any other existing issue type) as the Test Case issue type and " +
                                  "'Description' as the Steps field name. You can change these settings later in the configuration file.", TraceHighlight.Warning);
                // BelroDorTcmCustomization is the default, and None and Dummy are left out of the
                // choices. Whichever solution is picked, its name is written as jira/tcmSolution.
                var tcmSolution = console.ChooseFromEnumQuestion("TCM Solution", JiraTcmSolution.BelroDorTcmCustomization, 
                    new[] { JiraTcmSolution.None, JiraTcmSolution.Dummy });
                wizardContext.ConfigFileWriter.SetConfigValue("jira/tcmSolution", tcmSolution.ToString());
                // Only the custom solution needs an issue type name and a steps field name; both
                // are written to nested jira keys.
                if (tcmSolution == JiraTcmSolution.BelroDorTcmCustomization)
                {
                    var testCaseIssueTypeName = console.ReadValue("Test Case issue type name", "Test Case");
                    var stepsFieldName = console.ReadValue("Steps field name", "Test Case Steps");
                    wizardContext.ConfigFileWriter.SetConfigValue("jira/testCaseIssueType/name", testCaseIssueTypeName);
                    wizardContext.ConfigFileWriter.SetConfigValue("jira/customStepsField/field/name", stepsFieldName);
                }
                console.WriteLine("");
                
            }
        }
    }
}

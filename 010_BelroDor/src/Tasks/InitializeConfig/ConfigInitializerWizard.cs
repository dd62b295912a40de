/*
 * Runs an interactive console wizard that writes an initial configuration file. The steps run in a
 * fixed order and share state through InitializeConfigContext. The order is: resolve the file
 * path, welcome, check for overwrite, read the project URL, optionally test the connection, choose
 * the Jira TCM options, then write the files. Later steps rely on values from earlier ones; for
 * example, the connection check and the file content both use ProjectUrl. Declining a confirmation
 * throws UserInputCancelledException, while a failed connection or save throws
 * InitializationFailedException. The connection check changes context.Settings.Configuration
 * directly and keeps a snapshot of the initial remote settings so a retry starts from them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using BelroDor.Configuration;
using BelroDor.Integration.Authentication;
using BelroDor.Shared;
using BelroDor.Synchronization;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.InitializeConfig
{
    [SuppressMessage("ReSharper", "RedundantCaseLabel")]
    public class ConfigInitializerWizard
    {
        private readonly IConsole _console;

        public ConfigInitializerWizard(IConsole console)
        {
            _console = console;
        }

        public void InitializeConfig(SynchronizationContext context)
        {
            var initContext = context.InitializeConfigContext;

            // Product must be copied first, because URL reading, user name prompts and file
            // content all switch on it.
            initContext.Product = context.Settings.Product;
            // A configured relative path, or "belrodor.json" by default, is resolved against the
            // configuration base folder.
            initContext.ConfigFilePath = Path.Combine(context.Settings.Configuration.BaseFolder, initContext.ConfigFilePath is not null ? initContext.ConfigFilePath : "belrodor.json");
            WelcomeStep(initContext);
            CheckConfigOverrideStep(initContext);
            ReadProjectUrlStep(initContext);
            CheckConnectStep(context, initContext);
            SetRemoteDetailsStep(initContext);
            WriteConfigFilesStep(context, initContext);
        }

        private void WelcomeStep(InitializeConfigContext initContext)
        {
            _console.WriteLine("Welcome to the BelroDor configuration wizard!", TraceHighlight.Success);
            _console.WriteLine("");
            _console.WriteLine("The wizard will help to generate an initial version of the BelroDor configuration file with the most important settings. You can change or extend the settings by modifying the generated configuration file. You can review all configuration setting at https://docs.example/belrodor-config.");
            _console.WriteLine("");
            _console.WriteLine("The configuration will be saved to:");
            _console.WriteLine(initContext.ConfigFilePath!, TraceHighlight.NotImportantInfo, 1);
            _console.WriteLine("");
            _console.WriteLine("Press ^C at any time to cancel.");
        }

        private void CheckConfigOverrideStep(InitializeConfigContext initContext)
        {
            // An existing file is overwritten only when the user answers yes; the default answer
            // is no and cancels the wizard.
            if (File.Exists(initContext.ConfigFilePath))
            {
                _console.WriteLine("The configuration file already exists.", TraceHighlight.Warning);
                if (!_console.YesNoQuestion("Do you want to overwrite the file", false))
                {
                    throw new UserInputCancelledException();
                }
            }
        }

        private void ReadProjectUrlStep(InitializeConfigContext initContext)
        {
            initContext.ProjectUrl = ReadProjectUrl(initContext);
        }

        private string? ReadProjectUrl(InitializeConfigContext initContext)
        {
            switch (initContext.Product)
            {
                case BelroDorProduct.AzureDevOps:
                    var value = _console.ReadValue("Azure DevOps project URL", initContext.ProjectUrl, CheckProjectUrl);
                    return value.TrimEnd('/');
                case BelroDorProduct.Jira:
                    string? jiraServerUrl = null, projectKey = null;
                    if (initContext.ProjectUrl != null)
                    {
                        // The same parsing splits the combined Jira URL again when the file
                        // content is built, so the join below and this split must stay consistent.
                        SharedBelroDorServices.ParseTfsProjectUrl(initContext.ProjectUrl, out jiraServerUrl, out projectKey);
                    }
                    jiraServerUrl = _console.ReadValue("Jira Server base URL (e.g. https://yourcompany.atlassian.net/, http://myjiraserver:9090/)", jiraServerUrl, CheckJiraServerUrl);
                    projectKey = _console.ReadValue("Jira project key", projectKey, CheckJiraProjectKey);
                    return jiraServerUrl.TrimEnd('/') + "/" + projectKey;
                default:
                    throw new NotSupportedException();
            }
        }

        private string? CheckProjectUrl(string value)
        {
            if (!Regex.IsMatch(value, @"^https?:\/\/[^\s:\/?]+(\:\d+)?(\/[^?\/]+){1,3}\/?$"))
            {
                return "Invalid project URL. Please specify the project URL that you use to access the project in your browser. See more information about project URL at https://docs.example/belrodor-projurl.";
            }

            return null;
        }

        private string? CheckJiraServerUrl(string value)
        {
            if (!Regex.IsMatch(value, @"^https?:\/\/[^\s:\/?]+(\:\d+)?(\/[^?\/]+){0,2}\/?$"))
            {
                return "Invalid server URL. Please specify the Jira server base URL that you use to access the Jira. E.g. https://yourcompany.atlassian.net/, http://myjiraserver:9090/";
            }

            return null;
        }

        private string? CheckJiraProjectKey(string value)
        {
            // The key must contain one or more word characters only: "PRJ01" passes, while
            // "PRJ-01" fails.
            if (!Regex.IsMatch(value, @"^\w+$"))
            {
                return "Invalid Jira project key. Please specify the Jira project key that you can see in the URL when you access the project, e.g. PRJ01";
            }

            return null;
        }

        private void CheckConnectStep(SynchronizationContext context, InitializeConfigContext initContext)
        {
            // The default answer is yes only in an interactive process. If the check is skipped,
            // the credentials-saving question is never asked.
            if (_console.YesNoQuestion("Do you want to check connection", Environment.UserInteractive))
            {
                var success = CheckConnect(initContext, context);
                // A retry is offered only when the first attempt used user-config credentials; the
                // retry ignores the user config and prompts for a user name.
                if (!success && initContext.CredentialsResolvedFromUserConfig &&
                    _console.YesNoQuestion("Connecting with user-config credentials failed. Do you want to specify the credentials and retry", true))
                {
                    success = CheckConnect(initContext, context, useUserConfig: false);
                }

                if (!success)
                {
                    _console.WriteLine("Connection failed.", TraceHighlight.Failed, 1);
                    throw new InitializationFailedException(ErrorCode.SP1057);
                }

                _console.WriteLine("Connection was successful.", TraceHighlight.Success, 1);

                // Saving to the user config is offered only when the credentials were typed in
                // during this run.
                if (!initContext.CredentialsResolvedFromUserConfig)
                {
                    // The prompt calls the credential "PAT" when the authentication settings are
                    // PatSettings, and "user name" otherwise.
                    var credName = context.Settings.AsSyncSettings().Authentication is PatSettings ? "PAT" : "user name";

                    _console.WriteLine($"You can save the {credName} to a user-specific configuration file so that the credentials are not included to the project configuration. The user-config file is located at '{BelroDorConfigurationLoader.UserConfigFilePath}'.");
                    initContext.SaveCredentialsToUserConfig = _console.YesNoQuestion($"Do you want to save the {credName} to the user-config file", false);
                }
            }
        }

        /// <summary>
        /// Returns true only when RemoteConnectTask completes. The first call stores a clone of
        /// config.Remote, and later calls restore from it, so a retry does not inherit values
        /// loaded from the user config. Jira settings are created if missing and TcmSolution is set
        /// to Xray for this check; the TCM solution written to the file comes from the later step.
        /// A BelroDorException is reported and turned into false, while other exceptions propagate.
        /// </summary>
        private bool CheckConnect(InitializeConfigContext initContext, SynchronizationContext context, bool useUserConfig = true)
        {
            var config = context.Settings.Configuration;
            if (initContext.InitialConnectSettings == null)
            {
                initContext.InitialConnectSettings = config.Remote.CloneConnectSettings();
            }
            else
            {
                config.Remote = (RemoteConfiguration)initContext.InitialConnectSettings.CloneConnectSettings();
            }
            config.Jira ??= new JiraConfiguration();
            config.Jira.TcmSolution = JiraTcmSolution.Xray;
            var checkTask = (CheckConfigurationTask)context.ObjectContainer.Resolve<ICheckConfigurationTask>();

            if (useUserConfig && File.Exists(BelroDorConfigurationLoader.UserConfigFilePath))
            {
                // first we load the project user's configuration with the credentials
                new BelroDorConfigurationLoader().LoadSingle(BelroDorConfigurationLoader.UserConfigFilePath, config);
                // The URL is set after loading the user config, so the URL entered in the wizard
                // replaces any value the file supplied.
                config.Remote.ProjectUrl = initContext.ProjectUrl;

                checkTask.ResolveRemoteConfiguration(context);
            }
            else
            {
                config.Remote.ProjectUrl = initContext.ProjectUrl;
            }

            // Credentials count as resolved exactly when a user value is present after the
            // optional user-config load.
            initContext.CredentialsResolvedFromUserConfig = config.Remote.User != null;

            if (initContext.CredentialsResolvedFromUserConfig)
            {
                _console.WriteLine($"Loading credentials from user-config ({BelroDorConfigurationLoader.UserConfigFilePath})...");
            } 
            else
            {
                TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "interact_cons");

                var userNameName = "User name";
                // The prompt label depends on the product and falls back to "User name". The value
                // entered becomes both the remote user and the user name that may later be saved.
                switch (initContext.Product)
                {
                    case BelroDorProduct.AzureDevOps:
                        userNameName = "Azure DevOps personal access token (PAT) or user name";
                        break;
                    case BelroDorProduct.Jira:
                        userNameName = "Jira user name or user email address";
                        break;
                }
                initContext.UserName = _console.ReadValue(userNameName, null);
                config.Remote.User = initContext.UserName;
            }

            checkTask.ResolveRemoteSettings(context, retrieveRemote: false);

            if (!initContext.CredentialsResolvedFromUserConfig)
            {
                TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "interact_cons");
            }

            try
            {
                context.Tracer.LogVerbose("Ignoring certificate errors for thumbprint: " + config.Remote.IgnoreCertificateErrorsForThumbprint);

                var remoteConnectTask = context.ObjectContainer.Resolve<RemoteConnectTask>();
                // Any result other than Completed counts as a failed connection.
                if (remoteConnectTask.Perform(context) != Infrastructure.TaskResult.Completed)
                {
                    return false;
                }
            }
            catch (BelroDorException seException)
            {
                _console.WriteLine(seException.Message, TraceHighlight.Failed, 1);
                return false;
            }

            return true;
        }

        private void SetRemoteDetailsStep(InitializeConfigContext initContext)
        {
            // Only Jira needs these details; other products leave the Jira fields unset.
            if (initContext.Product == BelroDorProduct.Jira)
            {
                _console.WriteLine("");
                _console.WriteLine("BelroDor synchronizes the BDD scenarios to Test Cases. Test Cases and their steps can be represented in different ways, depending on how your Jira project is customized for Test Case Management (TCM). BelroDor supports different TCM customization styles that you need to choose from. If your TCM solution is not in the list, please contact us at support@vendor.example so that we can help.", TraceHighlight.NotImportantInfo);

                _console.WriteLine("Available Test Case Management customization solutions:", TraceHighlight.NotImportantInfo);
                _console.WriteBulletPoint("'JiraTcmCustomization' - This solution works with any Jira projects. You need to add a custom issue type to store the Test Cases (e.g. 'Test Case') and a custom field in the issue type to store the Test Case steps as formatted text (e.g. 'Test Case Steps'). Optionally you can also define a custom field for storing the scenario in Gherkin format as well.", TraceHighlight.NotImportantInfo, 1);
                _console.WriteBulletPoint("'ZephyrScale' - Configure BelroDor to work with Jira projects using the Zephyr Scale extension app (formerly Test Management for Jira, TM4J).", TraceHighlight.NotImportantInfo, 1);
                _console.WriteBulletPoint("'Xray' - Coming soon. Configure BelroDor to work with Jira projects using the Xray extension app. Contact us at support@vendor.example for planned availability.", TraceHighlight.NotImportantInfo, 1);
                _console.WriteBulletPoint("'ZephyrSquad' - Coming soon. Configure BelroDor to work with Jira projects using the Zephyr Squad extension app (formerly Zephyr for Jira). Contact us at support@vendor.example for planned availability.", TraceHighlight.NotImportantInfo, 1);

                _console.WriteLine("For trying out BelroDor for Jira, you can choose 'JiraTcmCustomization' as TCM solution, 'Bug' (or any other existing issue type) as Test Case issue type and 'Description' as Steps field name. You can change these setting later in the configuration file.", TraceHighlight.Warning);

                // The choice is limited to three solutions. The issue type and steps field, with
                // their defaults, are asked for only when JiraTcmCustomization is chosen.
                initContext.JiraTcmSolution = _console.ChooseFromEnumQuestion("TCM Solution", JiraTcmSolution.JiraTcmCustomization, JiraTcmSolution.ZephyrScale, JiraTcmSolution.Xray);
                if (initContext.JiraTcmSolution == JiraTcmSolution.JiraTcmCustomization)
                {
                    initContext.JiraTestCaseIssueTypeName = _console.ReadValue("Test Case issue type name", "Test Case");
                    initContext.JiraCustomStepsFieldName = _console.ReadValue("Steps field name", "Test Case Steps");
                }
            }
        }

        private void WriteConfigFilesStep(SynchronizationContext context, InitializeConfigContext initContext)
        {
            // The writer is stored on the context before confirmation, so its content can be shown
            // and later saved.
            context.ConfigFileWriter = GetConfigFileContent(initContext);

            _console.WriteLine("");
            _console.WriteLine($"About to write to {initContext.ConfigFilePath}:");
            _console.WriteLine("");
            _console.WriteLine(context.ConfigFileWriter.FileContent!, TraceHighlight.NotImportantInfo);

            if (initContext.SaveCredentialsToUserConfig)
            {
                _console.WriteLine("");
                _console.WriteLine($"About to add credentials to {BelroDorConfigurationLoader.UserConfigFilePath}");
                _console.WriteLine("");
            }

            // The default answer is yes. Declining cancels before any file is written.
            if (!_console.YesNoQuestion("Is this ok", true))
            {
                throw new UserInputCancelledException();
            }

            // The project config is saved first, and credentials are added to the user config only
            // after that save succeeds.
            if (!SaveFile(context.ConfigFileWriter))
            {
                throw new InitializationFailedException(ErrorCode.SP1056);
            }

            if (initContext.SaveCredentialsToUserConfig)
            {
                AddCredentialsToUserConfig(initContext, context);
            }

            _console.WriteLine($"Config file saved.", TraceHighlight.Success);
        }

        /// <summary>
        /// Any exception from saving is printed and turned into false, which the caller converts
        /// into an InitializationFailedException.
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
        /// A failure here is only printed and does not throw, so the project config saved earlier
        /// is kept. "knownRemotes[]" appends a new entry and "[^1]" then addresses the last entry,
        /// so the user name goes into the entry just added; the order of these two calls matters.
        /// </summary>
        private void AddCredentialsToUserConfig(InitializeConfigContext initContext, SynchronizationContext context)
        {
            try
            {
                var fileName = BelroDorConfigurationLoader.UserConfigFilePath;
                context.UserSpecificConfigFileWriter = BelroDorConfigFileWriter.LoadOrCreate(fileName, initContext.Product, null);
                context.UserSpecificConfigFileWriter!.SetConfigValue("knownRemotes[]/projectUrl", initContext.ProjectUrl!);
                context.UserSpecificConfigFileWriter!.SetConfigValue($"knownRemotes[^1]/user", initContext.UserName!);
                context.UserSpecificConfigFileWriter!.Save();
            }
            catch (Exception ex)
            {
                _console.WriteLine("Unable to add credentials to user-config file: " + ex.Message, TraceHighlight.Failed);
            }
        }

        private BelroDorConfigFileWriter GetConfigFileContent(InitializeConfigContext initContext)
        {
            var configFileWriter = BelroDorConfigFileWriter.Create(initContext.ConfigFilePath!, initContext.Product);
            switch (initContext.Product)
            {
                case BelroDorProduct.AzureDevOps:
                    configFileWriter.SetConfigValue("remote/projectUrl", initContext.ProjectUrl!);
                    break;
                case BelroDorProduct.Jira:
                    SharedBelroDorServices.ParseTfsProjectUrl(initContext.ProjectUrl!, out var jiraServerUrl, out var projectKey);
                    configFileWriter.SetConfigValue("remote/serverUrl", jiraServerUrl);
                    configFileWriter.SetConfigValue("remote/project", projectKey);
                    configFileWriter.SetConfigValue("jira/tcmSolution", initContext.JiraTcmSolution.ToString());
                    if (initContext.JiraTcmSolution == JiraTcmSolution.JiraTcmCustomization)
                    {
                        configFileWriter.SetConfigValue("jira/testCaseIssueType/name", initContext.JiraTestCaseIssueTypeName!);
                        configFileWriter.SetConfigValue("jira/customStepsField/field/name", initContext.JiraCustomStepsFieldName!);
                    }
                    break;
            }

            if (initContext.SaveUserName)
            {
                configFileWriter.SetConfigValue("remote/user", initContext.UserName!);
            }

            return configFileWriter;
        }
    }
}

/*
 * Reads Azure DevOps credentials from the console and can afterwards store them in the user config
 * file. GetCredentials asks for one value that is either a personal access token or a user name,
 * and prompts for a password only for a user name. It records the result in
 * settings.Authentication and returns it with a null VssCredentials. After authentication
 * succeeds, OnAfterSuccessfulAuthentication offers to write the token or user name to the user
 * config file, using the authentication that GetCredentials left in the settings.
 */
using BelroDor.Tracing;
using Microsoft.VisualStudio.Services.Common;
using BelroDor.Configuration;
using BelroDor.Integration.Authentication;
using BelroDor.IO;
using BelroDor.Utils;
using BelroDor.Telemetry;
namespace BelroDor.Integration.AzureDevOps
{
    public class ConsoleInteractiveCredentialsProvider : IAdoInteractiveCredentialsProvider
    {
        private readonly IPasswordHelper passwordHelper;
        private readonly IConsole console;

        public ConsoleInteractiveCredentialsProvider(IPasswordHelper _passwordHelper, IConsole _console)
        {
            this.passwordHelper = _passwordHelper;
            this.console = _console;
        }

        public (VssCredentials credentials, AuthenticationSettings authenticationSettings) GetCredentials(BelroDorSettings settings)
        {
            this.console.WriteLine("Reading credentials from the console...", TraceHighlight.Information);
            this.console.WriteLine("Press ^C at any time to cancel.");

            var userName = this.console.ReadValue("Azure DevOps personal access token (PAT) or user name");
            // The same input is either the token itself or a user name, as IsPAT decides.
            var isPersonalAccessToken = AuthenticationServices.IsPAT(userName);

            string password = null;
            if (!isPersonalAccessToken)
            {
                password = this.passwordHelper.ReadPassword("Password for user '" + userName + "'");
            }

            settings.Authentication = isPersonalAccessToken
                ? (AuthenticationSettings)new PatSettings(userName)
                : new UserNamePasswordSettings(userName, password);

            TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "interact_cons");

            // No VssCredentials object is built here: the caller gets null for it, and only the
            // authentication settings carry what was read.
            return (null, settings.Authentication);
        }

        public void OnAfterSuccessfulAuthentication(BelroDorSettings settings, IFileSystem fileSystem)
        {
            string tokenType = settings.Authentication is PatSettings ? "PAT" : "user name";
            this.console.WriteLine($"You can save the {tokenType} to a user-specific configuration file so that you don't have to enter it again. Your user-config file is located at '{BelroDorConfigurationLoader.UserConfigFilePath}'.");
            var saveToConfig = this.console.YesNoQuestion($"Do you want to save the {tokenType} to the user-config file");

            if (saveToConfig)
            {
                this.console.WriteLine($"Adding credentials to {BelroDorConfigurationLoader.UserConfigFilePath}...");
                AddCredentialsToUserConfig(settings, fileSystem);
            }
        }

        private void AddCredentialsToUserConfig(BelroDorSettings settings, IFileSystem fileSystem)
        {
            var product = settings.Product;
            var projectUrl = settings.RemoteProjectUrl;
            // For a PAT the token is written; for user-name authentication only the user name is
            // passed to the writer.
            var credentials = settings.Authentication is PatSettings patSettings ? patSettings.PAT : settings.Authentication.User;

            // A write failure is rethrown as a BelroDor error with a dedicated code.
            BelroDorConfigFileWriter.AddCredentialsToUserConfig(product, projectUrl, credentials, fileSystem, ex =>
            {
                throw new BelroDorException(ErrorCode.AdoApiUnableToStoreCredentialsToUserConfig, "Unable to add credentials to user-config file.", ex);
            });
        }
    }
}

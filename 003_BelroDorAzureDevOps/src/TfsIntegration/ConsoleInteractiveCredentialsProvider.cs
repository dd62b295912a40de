/*
 * Reads Azure DevOps credentials interactively from the console and, after a successful sign-in,
 * offers to save them to the user-config file. GetCredentials asks for a PAT or user name, prompts
 * for a password only when the entry is not taken as a PAT, and stores the results on
 * SyncSettings. OnAfterSuccessfulAuthentication later reads IsPATAuthentication and UserName from
 * those same settings, so it depends on GetCredentials having filled them in.
 */
using System;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using Microsoft.VisualStudio.Services.Common;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class ConsoleInteractiveCredentialsProvider : ITfsInteractiveCredentialsProvider
    {
        private readonly IPasswordHelper _passwordHelper;
        private readonly IConsole _console;

        public ConsoleInteractiveCredentialsProvider(IPasswordHelper passwordHelper, IConsole console)
        {
            _passwordHelper = passwordHelper;
            _console = console;
        }

        public VssCredentials GetCredentials(SyncSettings settings)
        {
            _console.WriteLine("Reading credentials from console...", TraceHighlight.ExtraAttention);
            _console.WriteLine("Press ^C at any time to cancel.");

            var userName = _console.ReadValue("Azure DevOps personal access token (PAT) or user name");
            // Only the first entry is checked. A value of 40 or more characters counts as a PAT,
            // so no password is asked for, and the PAT is sent as the basic-auth user name with a
            // null password.
            var isPATAuthentication = AuthenticationServices.GetIsPATAuthentication(userName);

            string password = null;
            if (!isPATAuthentication)
                password = _passwordHelper.ReadPassword($"Password for user '{userName}'");

            settings.UserName = userName;
            settings.Password = password;
            settings.IsPATAuthentication = isPATAuthentication;

            TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "interact_cons");
            TelemetryServiceEvents.TrackAuthenticationType(TelemetryService.Instance, isPATAuthentication ? "pat" : "up");

            return new VssBasicCredential(userName, password);
        }

        public void OnAfterSuccessfulAuthentication(SyncSettings settings)
        {
            var patOrUser = settings.IsPATAuthentication ? "PAT" : "user name";

            _console.WriteLine($"You can save the {patOrUser} to a user-specific configuration file so that you don't have to enter it again. Your user-config file is located at '{SpecSyncConfigurationLoader.UserConfigFilePath}'.");
            if (_console.YesNoQuestion($"Do you want to save the {patOrUser} to the user-config file"))
            {
                _console.WriteLine($"Adding credentials to {SpecSyncConfigurationLoader.UserConfigFilePath}...");
                AddCredentialsToUserConfig(settings);
            }
        }

        /// <summary>
        /// Sets the project URL under knownRemotes[] and then the user on knownRemotes[^1], the
        /// last entry; only the user name is written. Any failure while loading, setting or saving
        /// is rethrown as SpecSyncException with the original as the inner exception.
        /// </summary>
        void AddCredentialsToUserConfig(SyncSettings settings)
        {
            try
            {
                var writer = SpecSyncConfigFileWriter.LoadOrCreate(SpecSyncConfigurationLoader.UserConfigFilePath, settings.Product);
                writer.SetConfigValue("knownRemotes[]/projectUrl", settings.TfsProjectUrl);
                writer.SetConfigValue("knownRemotes[^1]/user", settings.UserName);
                writer.Save();
            }
            catch (Exception ex)
            {
                throw new SpecSyncException("Unable to add credentials to user-config file.", ex);
            }
        }
    }
}

/*
 * Adds initialization-only state to the wizard context; SaveUserName always returns false and
 * cannot be set.
 */
namespace BelroDor.Configuration.Wizards
{
    public class InitializeConfigContext : ConfigWizardContext
    {
        // no longer in the context
        public bool SaveUserName => false;
        public bool CredentialsResolvedFromUserConfig { get; set; }
        public RemoteConfiguration InitialConnectSettings { get; set; }
    }
}

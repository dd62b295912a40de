/*
 * Declares ConfigUpgradeContext, which adds no members to ConfigWizardContext.
 */
namespace BelroDor.Configuration.Wizards
{    
    public class ConfigUpgradeContext : ConfigWizardContext
    {
    }
}

/*
 * Uses the shared Cucumber JSON matching and selects it for the Cypress cucumber-json executor
 * identifier.
 */
namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class CypressCucumberJsonResultMatcher : CucumberJsonBaseResultMatcher
    {
        public override string ServiceDescription => "Cypress";
        public const string TestFrameworkIdentifier = "executor://cypress/cucumber-json";
        protected override string TestFrameworkIdentifierInternal => TestFrameworkIdentifier;
    }
}

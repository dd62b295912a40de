/*
 * Uses the shared Cucumber JSON matching and selects it for the generic Cucumber JSON executor
 * identifier.
 */
namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class CucumberJsonResultMatcher : CucumberJsonBaseResultMatcher
    {
        public override string ServiceDescription => "Cucumber (JSON)";
        public const string TestFrameworkIdentifier = "executor://cucumber/json";
        protected override string TestFrameworkIdentifierInternal => TestFrameworkIdentifier;
    }
}

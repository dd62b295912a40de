/*
 * Uses the shared Cucumber JSON matching and selects it for the Cucumber Studio JSON executor
 * identifier.
 */
namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class HiptestJsonResultMatcher : CucumberJsonBaseResultMatcher
    {
        public override string ServiceDescription => "Cucumber Studio (JSON)";
        public const string TestFrameworkIdentifier = "executor://cucumber-studio/json";
        protected override string TestFrameworkIdentifierInternal => TestFrameworkIdentifier;
    }
}

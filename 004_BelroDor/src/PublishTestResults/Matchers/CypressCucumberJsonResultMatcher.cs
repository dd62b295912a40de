/*
 * Selects Cypress cucumber JSON reports by identifier and inherits all matching from
 * CucumberJsonBaseResultMatcher.
 */
using BelroDor.Gherkin;

namespace BelroDor.PublishTestResults.Matchers
{
    public class CypressCucumberJsonResultMatcher : CucumberJsonBaseResultMatcher
    {
        public const string TestFrameworkIdentifier = "executor://cypress/cucumber-json";

        public override string ServiceDescription => "Cypress";

        protected override string TestFrameworkIdentifierInternal => TestFrameworkIdentifier;
    }
}

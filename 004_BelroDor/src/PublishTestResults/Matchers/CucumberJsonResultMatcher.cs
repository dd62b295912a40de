/*
 * Selects plain Cucumber JSON reports by identifier and inherits all matching from
 * CucumberJsonBaseResultMatcher.
 */
using BelroDor.Gherkin;

namespace BelroDor.PublishTestResults.Matchers
{
    public class CucumberJsonResultMatcher : CucumberJsonBaseResultMatcher
    {
        public const string TestFrameworkIdentifier = "executor://cucumber/json";

        public override string ServiceDescription => "Cucumber (JSON)";

        protected override string TestFrameworkIdentifierInternal => TestFrameworkIdentifier;
    }
}

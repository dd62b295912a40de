/*
 * Selects Cucumber Studio JSON reports by identifier and inherits all matching from
 * CucumberJsonBaseResultMatcher.
 */
using BelroDor.Gherkin;

namespace BelroDor.PublishTestResults.Matchers
{
    public class HiptestJsonResultMatcher : CucumberJsonBaseResultMatcher
    {
        public const string TestFrameworkIdentifier = "executor://cucumber-studio/json";

        public override string ServiceDescription => "Cucumber Studio (JSON)";

        protected override string TestFrameworkIdentifierInternal => TestFrameworkIdentifier;
    }
}

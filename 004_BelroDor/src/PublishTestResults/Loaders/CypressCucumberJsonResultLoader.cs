/*
 * Loads Cypress Cucumber JSON results with the shared base parser. It accepts only the
 * CypressCucumberJson format with a .json extension, and tags runs with its own Cypress framework
 * identifier.
 */
using System;

namespace BelroDor.PublishTestResults.Loaders
{
    public class CypressCucumberJsonResultLoader : CucumberJsonBaseResultLoader
    {
        public override string ServiceDescription => "CypressCucumberJson: Cypress Cucumber JSON result";

        protected override string TestFrameworkIdentifier => "executor://cypress/cucumber-json";

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsResultFormat("CypressCucumberJson") && ".json".Equals(IO.Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

/*
 * Uses the shared Cucumber JSON loading for Cypress reports and tags the run with a Cypress
 * identifier. CanProcess requires the CypressCucumberJson format and a .json extension in any
 * letter case.
 */
using System.IO;

using BelroDor.AzureDevOps.PublishTestResults;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class CypressCucumberJsonResultLoader : CucumberJsonBaseResultLoader
    {
        public override string ServiceDescription
        {
            get { return $"CypressCucumberJson: Cypress Cucumber JSON result"; }
        }

        protected override string TestFrameworkIdentifier
        {
            get { return "executor://cypress/cucumber-json"; }
        }

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsFileFormat("CypressCucumberJson")
                && ".json".Equals(Path.GetExtension(args.TestResultFilePath), System.StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

/*
 * Loads Cucumber JSON reports through the shared base loader, tagging the run with a cucumber
 * identifier. It accepts a file only when its configured format is CucumberJson or CucumberJsJson
 * and its extension is .json in any letter case.
 */
using System.IO;

using BelroDor.AzureDevOps.PublishTestResults;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class CucumberJsonResultLoader : CucumberJsonBaseResultLoader
    {
        public override string ServiceDescription
        {
            get { return $"CucumberJson: Cucumber JSON result"; }
        }

        protected override string TestFrameworkIdentifier
        {
            get { return "executor://cucumber/json"; }
        }

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return (args.TestResultConfiguration.IsFileFormat("CucumberJson") || args.TestResultConfiguration.IsFileFormat("CucumberJsJson"))
                && ".json".Equals(Path.GetExtension(args.TestResultFilePath), System.StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

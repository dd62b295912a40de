/*
 * Reads CucumberStudio (Hiptest) results with the shared Cucumber JSON logic, tagging the run with
 * its own identifier. It claims a file only for the HiptestJson format with a .json extension,
 * compared case-insensitively.
 */
using System.IO;

using BelroDor.AzureDevOps.PublishTestResults;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class HiptestResultLoader : CucumberJsonBaseResultLoader
    {
        public override string ServiceDescription
        {
            get { return $"HiptestJson: CucumberStudio (Hiptest) JSON result"; }
        }

        protected override string TestFrameworkIdentifier
        {
            get { return "executor://cucumber-studio/json"; }
        }

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsFileFormat("HiptestJson")
                && ".json".Equals(Path.GetExtension(args.TestResultFilePath), System.StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

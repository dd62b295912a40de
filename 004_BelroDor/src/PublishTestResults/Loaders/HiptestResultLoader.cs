/*
 * Loads CucumberStudio (Hiptest) JSON with the shared base parser, whose scenario Status alias
 * reads Hiptest's status key. It accepts only the HiptestJson format with a .json extension.
 */
using System;

namespace BelroDor.PublishTestResults.Loaders
{
    public class HiptestResultLoader : CucumberJsonBaseResultLoader
    {
        public override string ServiceDescription => "HiptestJson: CucumberStudio (Hiptest) JSON result";

        protected override string TestFrameworkIdentifier => "executor://cucumber-studio/json";

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsResultFormat("HiptestJson") && ".json".Equals(IO.Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

/*
 * Loads plain Cucumber JSON results with the shared base parser. It accepts only files whose
 * configured format is CucumberJson or CucumberJsJson and whose extension is .json, in any case.
 */
using System;

namespace BelroDor.PublishTestResults.Loaders
{
    public class CucumberJsonResultLoader : CucumberJsonBaseResultLoader
    {
        public override string ServiceDescription => "CucumberJson: Cucumber JSON result";

        protected override string TestFrameworkIdentifier => "executor://cucumber/json";

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return (args.TestResultConfiguration.IsResultFormat("CucumberJson") || args.TestResultConfiguration.IsResultFormat("CucumberJsJson")) && ".json".Equals(IO.Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

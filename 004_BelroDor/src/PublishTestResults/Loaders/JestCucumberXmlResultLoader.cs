/*
 * Handles jest-cucumber XML output. It accepts only the JestCucumberXml format with a .xml
 * extension, in any case, and supplies the Jest framework identifier, while parsing comes from the
 * inherited base.
 */
using System;

namespace BelroDor.PublishTestResults.Loaders
{
    public class JestCucumberXmlResultLoader : JUnitXmlResultLoaderBase
    {
        protected override string TestFrameworkIdentifier => "executor://jest/jest-cucumber";

        public override string ServiceDescription => "JestCucumberXml: Jest (jest-cucumber) XML result";

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsResultFormat("JestCucumberXml") && ".xml".Equals(IO.Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

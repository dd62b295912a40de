/*
 * Reads pytest-bdd results through the JUnit XML base loader and supplies the pytest-bdd executor
 * identifier; a file qualifies only when the configured format is PyTestBddXml and its extension
 * is .xml in any case.
 */
using System;
using BelroDor.IO;

namespace BelroDor.PublishTestResults.Loaders
{
    public class PyTestBddResultLoader : JUnitXmlResultLoaderBase
    {
        protected override string TestFrameworkIdentifier => "executor://pytest-bdd/";
        public override string ServiceDescription => "PyTestBddXml: PyTest-BDD XML result";

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return
                args.TestResultConfiguration.IsResultFormat("PyTestBddXml") &&
                ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

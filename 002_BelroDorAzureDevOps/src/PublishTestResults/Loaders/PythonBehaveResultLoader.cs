/*
 * Loads Behave results written as JUnit XML, selected by the PythonBehaveXml format and a .xml
 * extension.
 */
using System;
using System.IO;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class PythonBehaveResultLoader : JUnitXmlResultLoader
    {
        protected override string TestFrameworkIdentifier => "executor://behave/";
        public override string ServiceDescription => "PythonBehaveXml: Behave (Python) XML result";

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsFileFormat("PythonBehaveXml") && ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        protected override TestOutcome GetOutcome(string testCaseStatus, JUnitTestCase testCase, BelroDor.AzureDevOps.Tracing.IBelroDorTracer tracer)
        {
            // An error of type NotImplementedError whose message starts with 'STEP:' marks an
            // unimplemented step. Such a case is reported as Pending instead of going to the base
            // mapping, and a null message counts as no match.
            if (testCase.Error?.Type == "NotImplementedError" && (testCase.Error?.Message?.StartsWith("STEP:") ?? false))
            {
                return TestOutcome.Pending;
            }
            return base.GetOutcome(testCaseStatus, testCase, tracer);
        }
    }
}

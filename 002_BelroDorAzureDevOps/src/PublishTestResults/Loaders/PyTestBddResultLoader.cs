/*
 * Loads PyTest-BDD results written as JUnit XML, accepted only when the configured format is
 * PyTestBddXml and the file ends in .xml.
 */
using System;
using System.IO;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class PyTestBddResultLoader : JUnitXmlResultLoader
    {
        protected override string TestFrameworkIdentifier => "executor://pytest-bdd/";
        public override string ServiceDescription => "PyTestBddXml: PyTest-BDD XML result";

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsFileFormat("PyTestBddXml") && ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A non-blank status goes to the base mapping. Without one, the outcome is inferred from
        /// child elements: failure takes precedence over skipped, and neither means Passed.
        /// </summary>
        protected override TestOutcome GetOutcome(string testCaseStatus, JUnitTestCase testCase, BelroDor.AzureDevOps.Tracing.IBelroDorTracer tracer)
        {
            if (!string.IsNullOrWhiteSpace(testCaseStatus))
            {
                return base.GetOutcome(testCaseStatus, testCase, tracer);
            }

            if (testCase.Failure != null)
            {
                return TestOutcome.Failed;
            }
            if (testCase.Skipped != null)
            {
                return TestOutcome.NotExecuted;
            }
            return TestOutcome.Passed;
        }
    }
}

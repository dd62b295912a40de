/*
 * Reads jest-cucumber results through the JUnit XML loader, replacing the framework identifier,
 * the description and the format check, which requires the JestCucumberXml format and an .xml
 * extension. It also changes outcome mapping for test cases that carry no status.
 */
using System.IO;

using BelroDor.AzureDevOps.PublishTestResults;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class JestCucumberXmlResultLoader : JUnitXmlResultLoader
    {
        protected override string TestFrameworkIdentifier
        {
            get { return "executor://jest/jest-cucumber"; }
        }

        public override string ServiceDescription
        {
            get { return $"JestCucumberXml: Jest (jest-cucumber) XML result"; }
        }

        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsFileFormat("JestCucumberXml")
                && ".xml".Equals(Path.GetExtension(args.TestResultFilePath), System.StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A test case without a status counts as passed unless its Error is set, then failed; any
        /// given status goes to the base mapping unchanged.
        /// </summary>
        protected override TestOutcome GetOutcome(string testCaseStatus, JUnitTestCase testCase, Tracing.IBelroDorTracer tracer)
        {
            if (string.IsNullOrEmpty(testCaseStatus))
            {
                return testCase.Error == null ? TestOutcome.Passed : TestOutcome.Failed;
            }

            return base.GetOutcome(testCaseStatus, testCase, tracer);
        }
    }
}

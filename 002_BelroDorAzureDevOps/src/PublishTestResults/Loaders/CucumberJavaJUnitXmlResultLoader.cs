/*
 * Loads Cucumber Java results stored as JUnit XML by reusing the JUnit XML loader, changing only
 * how an outcome is chosen when a test case carries no status.
 */
using BelroDor.AzureDevOps.Tracing;
using System;
using System.IO;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class CucumberJavaJUnitXmlResultLoader : JUnitXmlResultLoader
    {
        protected override string TestFrameworkIdentifier => "executor://cucumber/java";

        public override string ServiceDescription => "CucumberJavaJUnitXml: Cucumber Java JUnit XML result";

        /// <summary>
        /// Both conditions must hold: the configured file format is CucumberJavaJUnitXml and the
        /// file extension is .xml, compared without regard to case (so "RESULT.XML" is accepted).
        /// </summary>
        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsFileFormat("CucumberJavaJUnitXml") &&
                ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A null or empty status is decided by the error element alone: no error gives Passed, and
        /// an error gives Failed. Any non-empty status falls through to the base JUnit rules.
        /// </summary>
        protected override TestOutcome GetOutcome(string testCaseStatus, JUnitXmlResultLoader.JUnitTestCase testCase, IBelroDorTracer tracer)
        {
            if (string.IsNullOrEmpty(testCaseStatus))
            {
                if (testCase.Error == null)
                    return TestOutcome.Passed;
                else
                    return TestOutcome.Failed;
            }

            return base.GetOutcome(testCaseStatus, testCase, tracer);
        }
    }
}

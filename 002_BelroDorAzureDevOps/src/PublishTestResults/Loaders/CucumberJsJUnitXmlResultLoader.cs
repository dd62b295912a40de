/*
 * Loads Cucumber.js results stored as JUnit XML through the loader that treats test cases as
 * steps, overriding only the outcome used when a test case has no status attribute.
 */
using BelroDor.AzureDevOps.Tracing;
using System;
using System.IO;
using static BelroDor.AzureDevOps.PublishTestResults.Loaders.JUnitXmlResultLoader;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class CucumberJsJUnitXmlResultLoader : JUnitXmlTestCaseAsStepResultLoader
    {
        protected override string TestFrameworkIdentifier => "executor://cucumber/js/junit-xml";

        public override string ServiceDescription => "CucumberJsJUnitXml: Cucumber.js JUnit XML result";

        /// <summary>
        /// Both conditions must hold: the configured format is CucumberJsJUnitXml and the path ends
        /// in .xml in any letter case.
        /// </summary>
        public override bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsFileFormat("CucumberJsJUnitXml") && 
                ".xml".Equals(Path.GetExtension(args.TestResultFilePath), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A missing or empty status means the outcome rests on the error element: Passed when
        /// there is none, Failed when there is one. Other statuses keep the base mapping.
        /// </summary>
        protected override TestOutcome GetOutcome(string testCaseStatus, JUnitTestCase testCase, IBelroDorTracer tracer)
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

/*
 * Reads Cucumber for Java JUnit XML reports with the base JUnit loader, changing only the adapter
 * name, the display name and how a missing status attribute is scored.
 */
using System.Xml.Serialization;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Xml.Schema;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Loaders
{
    public class CucumberJavaJUnitXmlResultLoader : JUnitXmlResultLoader
    {
        protected override string AdapterTypeName => "executor://cucumber.java/";

        public override string Name => "Cucumber Java JUnit XML result";

        public CucumberJavaJUnitXmlResultLoader(BelroDorTracer tracer) : base(tracer)
        {
        }

        protected override TestOutcome GetOutcome(string testCaseStatus, JUnitTestCase testCase)
        {
            // A missing or empty status counts as Failed when the case has an error or failure
            // element and as Passed otherwise; any other status goes through the base switch.
            if (string.IsNullOrEmpty(testCaseStatus))
                return testCase.Error == null ? TestOutcome.Passed : TestOutcome.Failed;

            return base.GetOutcome(testCaseStatus, testCase);
        }
    }
}

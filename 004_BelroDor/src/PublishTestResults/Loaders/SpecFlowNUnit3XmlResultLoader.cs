/*
 * Configures the shared NUnit 3 XML loader for the "SpecFlowNUnitXml" format and parses step
 * results from stdout with SpecFlowStepResultParser.
 */
using BelroDor.SpecFlow;

namespace BelroDor.PublishTestResults.Loaders
{
    public class SpecFlowNUnit3XmlResultLoader : NUnit3XmlResultLoaderBase
    {
        protected override string TestFrameworkIdentifier => "executor://nunit-runner/";
        public override string ServiceDescription => "SpecFlowNUnitXml: NUnit XML Result";

        public SpecFlowNUnit3XmlResultLoader() : base(new SpecFlowStepResultParser(), "SpecFlowNUnitXml")
        {
        }
    }
}

/*
 * Configures the shared NUnit 3 XML loader for the "ReqnrollNUnitXml" format and parses step
 * results from stdout with SpecFlowStepResultParser.
 */
using BelroDor.SpecFlow;

namespace BelroDor.PublishTestResults.Loaders
{
    public class ReqnrollNUnit3XmlResultLoader : NUnit3XmlResultLoaderBase
    {
        protected override string TestFrameworkIdentifier => "executor://nunit-runner/";
        public override string ServiceDescription => "ReqnrollNUnitXml: NUnit XML Result";

        public ReqnrollNUnit3XmlResultLoader() : base(new SpecFlowStepResultParser(), "ReqnrollNUnitXml")
        {
        }
    }
}

/*
 * Configures the shared NUnit 2 XML loader for the "SpecFlowNUnit2Xml" format, parsing step
 * results from stdout with SpecFlowStepResultParser.
 */
using BelroDor.SpecFlow;

namespace BelroDor.PublishTestResults.Loaders
{
    public class SpecFlowNUnit2XmlResultLoader : NUnit2XmlResultLoaderBase
    {
        protected override string TestFrameworkIdentifier => "executor://nunit-runner-v2/";
        public override string ServiceDescription => "SpecFlowNUnit2Xml: NUnit v2 (old) XML Result";

        public SpecFlowNUnit2XmlResultLoader() : base(new SpecFlowStepResultParser(), "SpecFlowNUnit2Xml")
        {
        }
    }
}

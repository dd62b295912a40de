/*
 * Loads NUnit v2 XML test results under the name "ReqnrollNUnit2Xml". It reuses the shared NUnit
 * v2 base with a SpecFlowStepResultParser and the NUnit v2 runner identifier.
 */
using BelroDor.SpecFlow;

namespace BelroDor.PublishTestResults.Loaders
{
    public class ReqnrollNUnit2XmlResultLoader : NUnit2XmlResultLoaderBase
    {
        protected override string TestFrameworkIdentifier => "executor://nunit-runner-v2/";
        public override string ServiceDescription => "ReqnrollNUnit2Xml: NUnit v2 (old) XML Result";

        public ReqnrollNUnit2XmlResultLoader() : base(new SpecFlowStepResultParser(), "ReqnrollNUnit2Xml")
        {
        }
    }
}

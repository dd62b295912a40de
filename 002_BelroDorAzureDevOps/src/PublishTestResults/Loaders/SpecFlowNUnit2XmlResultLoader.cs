/*
 * NUnit 2 XML loader for SpecFlow: gives the base class a SpecFlow step result parser, the
 * SpecFlowNUnit2Xml format value and its own framework identifier.
 */
using System.Xml.Serialization;
using BelroDor.AzureDevOps.SpecFlow;

using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class SpecFlowNUnit2XmlResultLoader : NUnit2XmlResultLoaderBase
    {
        protected override string TestFrameworkIdentifier => "executor://nunit-runner-v2/";
        public override string ServiceDescription => "SpecFlowNUnit2Xml: NUnit v2 (old) XML Result";

        public SpecFlowNUnit2XmlResultLoader()
            : base(new SpecFlowStepResultParser(), "SpecFlowNUnit2Xml")
        {
        }
    }
}

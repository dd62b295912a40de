/*
 * NUnit 3 XML loader for SpecFlow: gives NUnit3XmlResultLoaderBase a SpecFlow step result parser
 * and the SpecFlowNUnitXml format that CanProcess checks.
 */
using System.Xml.Serialization;
using BelroDor.AzureDevOps.SpecFlow;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class SpecFlowNUnit3XmlResultLoader : NUnit3XmlResultLoaderBase
    {
        protected override string TestFrameworkIdentifier => "executor://nunit-runner/";
        public override string ServiceDescription => "SpecFlowNUnitXml: NUnit XML Result";

        public SpecFlowNUnit3XmlResultLoader()
            : base(new SpecFlowStepResultParser(), "SpecFlowNUnitXml")
        {
        }
    }
}

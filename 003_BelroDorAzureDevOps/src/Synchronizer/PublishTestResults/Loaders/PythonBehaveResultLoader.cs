/*
 * Reads Behave XML with the inherited JUnit parsing unchanged, overriding only the display name
 * and the adapter type stamped on definitions.
 */
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Loaders
{
    public class PythonBehaveResultLoader : JUnitXmlResultLoader
    {
        protected override string AdapterTypeName => "executor://behave/";
        public override string Name => "Behave (Python) XML result";

        public PythonBehaveResultLoader(BelroDorTracer tracer) : base(tracer)
        {
        }
    }
}

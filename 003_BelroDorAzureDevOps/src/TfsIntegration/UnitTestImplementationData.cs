/*
 * Pairs a full test method name with an assembly file name.
 */
namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class UnitTestImplementationData
    {
        public string FullTestMethodName { get; set; }
        public string AssemblyFileName { get; set; }
    }
}

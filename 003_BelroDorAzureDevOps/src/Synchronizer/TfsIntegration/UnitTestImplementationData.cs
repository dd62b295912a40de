/*
 * Holds a test method's full name and the file name of its assembly.
 */
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class UnitTestImplementationData
    {
        public string FullTestMethodName { get; set; }
        public string AssemblyFileName { get; set; }
    }
}

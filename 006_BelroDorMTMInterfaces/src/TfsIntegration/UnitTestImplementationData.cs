/*
 * Names a test method and the assembly file that contains it.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    public class UnitTestImplementationData
    {
        public string FullTestMethodName { get; set; }

        public string AssemblyFileName { get; set; }
    }
}

/*
 * Data holder naming the test assembly file and the fully qualified test method that automate a
 * test case.
 */
namespace BelroDor.MTM.Interfaces
{
    public class AutomationSettings
    {
        public string AssemblyFileName { get; set; }

        public string TestMethodName { get; set; }
    }
}

/*
 * Holds the automation settings as plain properties.
 */
namespace BelroDor.Configuration
{
    public class AutomationConfiguration
    {
        public bool Enabled { get; set; }
        public string Condition { get; set; }
        public string AutomatedTestType { get; set; }
        public string AutomatedTestStorage { get; set; }
        public TestExecutionStrategy TestExecutionStrategy { get; set; }

        /// <summary>
        /// Performs no checks, so every combination of values is accepted.
        /// </summary>
        public void CheckConfiguration()
        {

        }
    }
}

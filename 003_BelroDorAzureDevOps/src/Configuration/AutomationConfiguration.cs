/*
 * Automation settings, read from 'synchronization/automation' in the JSON going by the error text,
 * with one rule tying the enabled flag to the execution strategy.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class AutomationConfiguration
    {
        public bool Enabled { get; set; }

        public string SkipForTags { get; set; }

        public TestExecutionStrategy TestExecutionStrategy { get; set; }

        /// <summary>
        /// Once automation is enabled a concrete strategy is required; disabled automation accepts
        /// any strategy, Default included.
        /// </summary>
        public void CheckConfiguration()
        {
            // Default is the enum's value when the JSON leaves the strategy out.
            if (Enabled && TestExecutionStrategy == TestExecutionStrategy.Default)
                throw new BelroDorConfigurationException("'synchronization/automation/testExecutionStrategy' must be specified when automation is enabled. Check http://links.example/belrodorautomatedtc for details about the execution strategies.");
        }
    }
}

/*
 * Pull is off by default; changing existing scenarios is allowed and creating scenarios for new
 * test cases is not, unless configured.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class PullConfiguration
    {
        public bool Enabled { get; set; }

        #region ActionConfiguration

        public bool EnableCreatingScenariosForNewTestCases { get; set; }
        public bool EnableChangingExistingScenarios { get; set; } = true;

        #endregion

        public void CheckConfiguration()
        {
        }
    }
}

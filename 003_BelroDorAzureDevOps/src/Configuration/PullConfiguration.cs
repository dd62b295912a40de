/*
 * Pull switches with no validation; both flags default to false.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class PullConfiguration
    {
        public bool Enabled { get; set; }

        public bool EnableCreatingScenariosForNewTestCases { get; set; }

        public void CheckConfiguration()
        {
        }
    }
}

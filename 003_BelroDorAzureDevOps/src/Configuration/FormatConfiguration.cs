/*
 * Formatting switches with no validation rules; the two prefixing options default to true and the
 * other two to false.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class FormatConfiguration
    {
        public bool UseExpectedResult { get; set; }

        public bool SyncDataTableAsText { get; set; }

        public bool PrefixBackgroundSteps { get; set; } = true;

        public bool PrefixTitle { get; set; } = true;

        public void CheckConfiguration()
        {
        }
    }
}

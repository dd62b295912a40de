/*
 * Validates path synchronization settings: SetOnLink mode needs a non-empty Value, and other modes
 * accept any Value, including none.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class PathConfiguration
    {
        public PathSyncMode Mode { get; set; }
        public string Value { get; set; }

        public void CheckConfiguration()
        {
            if (Mode == PathSyncMode.SetOnLink && string.IsNullOrEmpty(Value))
            {
                throw new BelroDorConfigurationException("'value' must be specified if path synchronization mode is set to 'setOnLink'");
            }
        }
    }
}

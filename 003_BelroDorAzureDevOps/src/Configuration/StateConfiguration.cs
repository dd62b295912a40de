/*
 * Holds the optional value to set on change; its check accepts any value.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class StateConfiguration
    {
        public string? SetValueOnChangeTo { get; set; }

        public void CheckConfiguration()
        {
        }
    }
}

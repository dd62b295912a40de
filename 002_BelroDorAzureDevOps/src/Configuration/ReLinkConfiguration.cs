/*
 * Holds optional re-link settings, a clone operation id and a clones file path, and its check
 * accepts any values.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class ReLinkConfiguration
    {
        public int? CloneOpId { get; set; }

        public string WorkItemClonesFile { get; set; }

        public void CheckConfiguration()
        {
            //noop
        }
    }
}

/*
 * Contract for storing and reading string values, each keyed by a name.
 */
namespace BelroDor.AzureDevOps.Synchronizer.EventTracking
{
    public interface IUserStore
    {
        void SetString(string name, string value);
        string GetString(string name);
    }
}

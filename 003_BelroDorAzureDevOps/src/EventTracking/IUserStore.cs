/*
 * Named string storage kept per user.
 */
namespace BelroDor.AzureDevOps.EventTracking
{
    public interface IUserStore
    {
        void SetString(string name, string value);
        string GetString(string name);
    }
}

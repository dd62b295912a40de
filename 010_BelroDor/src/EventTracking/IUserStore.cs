/*
 * Defines a per-user store of named string values, read and written by name.
 */
namespace BelroDor.EventTracking
{
    public interface IUserStore
    {
        void SetString(string name, string value);
        string GetString(string name);
    }
}

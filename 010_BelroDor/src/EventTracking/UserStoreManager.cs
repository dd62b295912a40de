/*
 * Gives static access to one user store, chosen at type initialization: the file-based store off
 * Windows and the registry store on Windows. Exceptions are swallowed: a failed set is dropped,
 * and a failed get returns null, the same result as a missing name.
 */
using BelroDor.Utils;

namespace BelroDor.EventTracking
{
    public static class UserStoreManager
    {
        private static readonly IUserStore UserStore;

        public static void SetString(string name, string value)
        {
            try
            {
                UserStore.SetString(name, value);
            }
            catch
            {
                // ignored
            }
        }

        public static string GetString(string name)
        {
            try
            {
                return UserStore.GetString(name);
            }
            catch
            {
                return null;
            }
        }

        static UserStoreManager()
        {
            if (!PlatformHelper.IsRunningOnWindows())
                UserStore = new IniFileUserStore();
            else
                UserStore = new WindowsRegistryUserStore();
        }
    }
}

/*
 * Picks one per-user string store at type initialization: the Windows registry on Windows, an INI
 * file elsewhere. The wrappers swallow every exception from the store, so a failed read returns
 * null and a failed write does nothing. CreateClientIdAccessor builds on them to keep a client id
 * stored under the name "cid".
 */
using System;
using System.Text;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.EventTracking
{
    public static class UserStoreManager
    {
        private static readonly IUserStore UserStore;

        static UserStoreManager()
        {
            UserStore = PlatformHelper.IsRunningOnWindows()
                ? (IUserStore) new WindowsRegistryUserStore()
                : new IniFileUserStore();
        }

        public static void SetString(string name, string value)
        {
            try
            {
                UserStore.SetString(name, value);
            }
            catch
            {
                // telemetry errors are suppressed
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
                // telemetry errors are suppressed
                return null;
            }
        }

        /// <summary>
        /// The GUID is created on first Value access, and only when no stored id is found. If the
        /// store cannot be read or written, each new accessor makes a fresh id.
        /// </summary>
        public static Lazy<string> CreateClientIdAccessor()
        {
            return new Lazy<string>(() =>
            {
                var cid = GetString("cid");
                if (cid == null)
                {
                    cid = Guid.NewGuid().ToString("D");
                    SetString("cid", cid);
                }
                return cid;
            });
        }
    }
}

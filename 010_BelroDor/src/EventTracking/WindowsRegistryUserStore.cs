/*
 * Keeps per-user strings as string values under a fixed subkey of the current user's registry
 * hive. Each call opens or creates that key and disposes it afterward.
 */
using System.Security.AccessControl;
using Microsoft.Win32;

namespace BelroDor.EventTracking
{
    public class WindowsRegistryUserStore : IUserStore
    {
        public void SetString(string name, string value)
        {
            using (var key = OpenKey())
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        public string GetString(string name)
        {
            using (var key = OpenKey())
            {
                // A missing value and a value of non-string kind both give null.
                return key.GetValue(name) as string;
            }
        }

        private RegistryKey OpenKey()
        {
            // Opens the subkey with write access; when it is absent, it is created, so a read also
            // creates it.
            var rkApp = Registry.CurrentUser.OpenSubKey(@"Software\Example Vendor\BelroDor", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            if (rkApp == null)
                return Registry.CurrentUser.CreateSubKey(@"Software\Example Vendor\BelroDor", RegistryKeyPermissionCheck.ReadWriteSubTree);
            return rkApp;
        }
    }
}

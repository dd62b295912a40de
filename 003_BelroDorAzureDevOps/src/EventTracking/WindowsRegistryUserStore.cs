/*
 * Stores per-user strings as string values under one HKEY_CURRENT_USER subkey, and creates that
 * subkey when it is missing.
 */
using System.Security.AccessControl;
using Microsoft.Win32;

namespace BelroDor.AzureDevOps.EventTracking
{
    public class WindowsRegistryUserStore : IUserStore
    {
        public void SetString(string name, string value)
        {
            using (var key = OpenKey())
                key.SetValue(name, value, RegistryValueKind.String);
        }

        public string GetString(string name)
        {
            using (var key = OpenKey())
                return key.GetValue(name) as string;
        }

        /// <summary>
        /// Each read or write opens the subkey anew and disposes it afterwards. GetString returns
        /// null when the value is absent or is not a string.
        /// </summary>
        private RegistryKey OpenKey()
        {
            var key = Registry.CurrentUser.OpenSubKey(@"Software\SylaRex\BelroDor", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            if (key == null)
                key = Registry.CurrentUser.CreateSubKey(@"Software\SylaRex\BelroDor", RegistryKeyPermissionCheck.ReadWriteSubTree);

            return key;
        }
    }
}

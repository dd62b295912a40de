/*
 * Stores and reads string values under one fixed key in the current user's registry hive, creating
 * the key on first use. Both public methods open the key afresh on each call and swallow every
 * exception, so a failed write is silent and a failed read returns null.
 */
using System.Security.AccessControl;
using Microsoft.Win32;

namespace BelroDor.AzureDevOps.Synchronizer.EventTracking
{
    public static class RegistryManager
    {
        public static void SetString(string name, string value)
        {
            try
            {
                using (var key = OpenKey())
                {
                    key.SetValue(name, value, RegistryValueKind.String);
                }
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
                using (var key = OpenKey())
                {
                    // The as-cast also yields null when the value is missing or stored as a
                    // non-string kind.
                    return key.GetValue(name) as string;
                }
            }
            catch
            {
                return null;
            }
        }

        private static RegistryKey OpenKey()
        {
            var key = Registry.CurrentUser.OpenSubKey(@"Software\Contoso Labs\BelroDor", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            if (key == null)
                key = Registry.CurrentUser.CreateSubKey(@"Software\Contoso Labs\BelroDor", RegistryKeyPermissionCheck.ReadWriteSubTree);
            return key;
        }
    }
}

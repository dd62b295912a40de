using System;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace BelroDor.MTM.Interfaces.EventTracking
{
    /// <summary>
    /// Static class for manipulating registry keys
    /// </summary>
    public static class RegistryManager
    {
        /// <summary>
        /// Stores a string value in the registry
        /// </summary>
        /// <param name="name">The name of the registry key</param>
        /// <param name="value">The string value to store</param>
        public static void SetString(string name, string value)
        {
            // Every registry failure is swallowed, so a value that cannot be written is lost
            // without any error reaching the caller.
            try
            {
                using (RegistryKey appkey = OpenKey())
                {
                    appkey.SetValue(name, value, RegistryValueKind.String);
                }
            }
            catch { }
        }

        /// <summary>
        /// Retrieves a string value from the registry
        /// </summary>
        /// <param name="name">The name of the registry key</param>
        /// <returns>The string value stored in the key</returns>
        public static string GetString(string name)
        {
            try
            {
                using (RegistryKey appkey = OpenKey())
                {
                    // A missing value, or a value stored as a kind other than a string, comes back
                    // as null.
                    return appkey.GetValue(name) as string;
                }
            }
            catch
            {
                // Any failure while opening or reading the key is reported as null, the same as a
                // value that was never set.
                return null;
            }
        }

        /// <summary>
        /// Opens the application level registry key
        /// </summary>
        private static RegistryKey OpenKey()
        {
            RegistryKey appkey = Registry.CurrentUser.OpenSubKey(@"Software\SylaRex\BelroDor", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);

            // OpenSubKey returns null when the key does not exist yet, so the first use creates it
            // under the current user.
            if (null == appkey)
            {
                appkey = Registry.CurrentUser.CreateSubKey(@"Software\SylaRex\BelroDor",
                    RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            return appkey;
        }

    }
}

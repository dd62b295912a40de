/*
 * Answers platform questions: the Windows test queries RuntimeInformation, while the .NET Core
 * test returns false in every case.
 */
namespace BelroDor.AzureDevOps.Synchronizer
{
    public static class PlatformHelper
    {
        public static bool IsRunningOnWindows()
        {
            return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
        }

        public static bool IsRunningOnDotNetCore()
        {
            return false;
        }
    }
}

/*
 * Holds the string keys used for test run settings: the run type, and the build id, number, flavor
 * and platform.
 */
namespace BelroDor.Integration.AzureDevOps.PublishTestResults
{
    public static class AdoTestSettingIdentifiers
    {
        public const string TestRunRunTypeKey = "runType";
        public const string BuildId = "buildId";
        public const string BuildNumber = "buildNumber";
        public const string BuildFlavor = "buildFlavor";
        public const string BuildPlatform = "buildPlatform";
    }
}

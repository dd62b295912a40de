/*
 * Replaces placeholders in a setting value, with separate methods for generic, test case, test run
 * and test result scopes, and each method takes and returns an object. The test run and test
 * result methods accept an optional default loader name that is null when omitted, and ApplyLoader
 * runs a named loader on a string directly.
 */
using BelroDor.PublishTestResults;
using BelroDor.Synchronization;

namespace BelroDor.Integration.FieldUpdaters;

public interface IValuePlaceholderResolver
{
    object ResolveGenericPlaceholders(IBelroDorSettings settings, object objectValue);
    object ResolveTestCasePlaceholders(IArtifactSyncContext artifactSyncContext, object objectValue);
    /// <summary>
    /// When the loader name is omitted, callers pass null.
    /// </summary>
    object ResolveTestRunPlaceholders(ITestRunContext testRunContext, object objectValue, string defaultValueLoaderName = null);
    object ResolveTestResultPlaceholders(ITestResultContext testResultContext, object objectValue, string defaultValueLoaderName = null);
    /// <summary>
    /// Resolves the given placeholders (plus environment variables and the line break) of a test
    /// result setting.
    /// </summary>
    object ResolveTestResultPlaceholders(IPublishTestResultContext publishTestResultContext, object objectValue, System.Collections.Generic.Dictionary<string, System.Func<IPublishTestResultContext, string, string>> additionalReplaces, string newLine = null);

    /// <summary>
    /// Applies the loader named by loaderName to the raw string.
    /// </summary>
    object ApplyLoader(string value, string loaderName);
}

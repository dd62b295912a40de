using BelroDor.PublishTestResults;
using BelroDor.Synchronization;

namespace BelroDor.Integration.FieldUpdaters;

public interface IValuePlaceholderResolver
{
    /// <summary>
    /// Each method resolves placeholders for a different scope: generic, test case, test run and
    /// test result.
    /// </summary>
    object ResolveGenericPlaceholders(IBelroDorSettings settings, object objectValue);
    object ResolveTestCasePlaceholders(IArtifactSyncContext artifactSyncContext, object objectValue);
    /// <summary>
    /// defaultValueLoaderName is optional and defaults to null.
    /// </summary>
    object ResolveTestRunPlaceholders(ITestRunContext testRunContext, object objectValue, string defaultValueLoaderName = null);
    object ResolveTestResultPlaceholders(ITestResultContext testResultContext, object objectValue, string defaultValueLoaderName = null);

    /// <summary>
    /// Runs the named loader on a string value.
    /// </summary>
    object ApplyLoader(string value, string loaderName);
}

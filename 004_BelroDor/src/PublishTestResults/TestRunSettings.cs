/*
 * Settings for a whole test run, where placeholders are resolved through the publish context's
 * placeholder resolver with the per-call test run context.
 */
namespace BelroDor.PublishTestResults;

using BelroDor.Configuration;

public class TestRunSettings : TestResultPublishingSettings<ITestRunContext>
{
    private IPublishTestResultContext _context;

    public TestRunSettings(CaseInsensitiveKeyDictionary<object> _configSetting, IPublishTestResultContext _context) : base(_configSetting)
    {
        this._context = _context;
    }

    protected override object ResolvePlaceholders(object configuredValue, ITestRunContext context, string defaultValueLoaderName)
    {
        // The stored publish context only supplies the resolver. The run context passed to each
        // call supplies the values placed into the setting.
        return _context.ValuePlaceholderResolver.ResolveTestRunPlaceholders(context, configuredValue, defaultValueLoaderName);
    }
}

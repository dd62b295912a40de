/*
 * Settings for a single test result, where placeholders are resolved through the publish context's
 * placeholder resolver with the per-call test result context.
 */
namespace BelroDor.PublishTestResults;

using BelroDor.Configuration;

public class TestResultSettings : TestResultPublishingSettings<ITestResultContext>
{
    private IPublishTestResultContext _context;

    public TestResultSettings(CaseInsensitiveKeyDictionary<object> _configSetting, IPublishTestResultContext _context) : base(_configSetting)
    {
        this._context = _context;
    }

    protected override object ResolvePlaceholders(object configuredValue, ITestResultContext context, string defaultValueLoaderName)
    {
        // The stored publish context only supplies the resolver. The context passed to each call
        // supplies the values placed into the setting.
        return _context.ValuePlaceholderResolver.ResolveTestResultPlaceholders(context, configuredValue, defaultValueLoaderName);
    }
}

/*
 * Loads a configuration from a file path; callers that omit the options pass UnknownSource, which
 * is zero.
 */
namespace BelroDor.Configuration;

public interface IBelroDorConfigurationLoader
{
    BelroDorConfiguration Load(string configFilePath, BelroDorConfigurationLoadingOptions loadingOptions = BelroDorConfigurationLoadingOptions.UnknownSource);
}

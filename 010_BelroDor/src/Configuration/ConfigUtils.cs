/*
 * Applies command-line style overrides to an already loaded configuration. The current
 * configuration is serialized unmasked so the overrides land on real values, each override is
 * applied to two in-memory JSON files, and the configuration is then reset and reloaded from the
 * merged text. One file starts from the full configuration; the other starts empty, so it ends up
 * holding only the overrides and is what gets reported to the caller.
 */
using Newtonsoft.Json;
using BelroDor.IO;
using BelroDor.Utils;

namespace BelroDor.Configuration
{
    public static class ConfigUtils
    {
        public static string GetConfigurationString(BelroDorConfiguration configuration, bool maskSensitiveData)
        {
            return JsonNetConfigDeserializer.GetConfigurationString(configuration, maskSensitiveData);
        }
        public static void OverrideConfigSettings(BelroDorConfiguration config, string[] configOverrides, IFileSystem fileSystem, Action<string> reportAppliedSettings = null)
        {
            // Null or empty overrides leave the configuration untouched and skip the serialize and
            // reload round trip.
            if (configOverrides == null || configOverrides.Length == 0)
                return;
            try
            {
                string configurationString = GetConfigurationString(config, false);
                WritableJsonFile writableJsonFile = new WritableJsonFile(fileSystem, new InMemoryWritableTextFile(fileSystem, configurationString));
                WritableJsonFile writableJsonFile2 = new WritableJsonFile(fileSystem, new InMemoryWritableTextFile(fileSystem, null));
                foreach (var configOverride in configOverrides)
                {
                    writableJsonFile.SetConfigValue(configOverride);
                    writableJsonFile2.SetConfigValue(configOverride);
                }
                var loader = new BelroDorConfigurationLoader(new BelroDorFileSystemActions(fileSystem));
                // The configuration object is cleared and refilled in place, so callers holding a
                // reference see the overridden values.
                config.Reset();
                loader.LoadFromJsonString(writableJsonFile.FileContent, config, true, true);
                reportAppliedSettings?.Invoke(writableJsonFile2.FileContent);
            }
            catch (JsonException inner)
            {
                // Only JSON errors are wrapped with the override syntax code; other exceptions
                // propagate unchanged.
                throw new BelroDorConfigurationException(ConfigErrorCode.ConfigOverrideInvalidSyntax, "Error while applying configuration overrides.", inner);
            }
        }
    }
}

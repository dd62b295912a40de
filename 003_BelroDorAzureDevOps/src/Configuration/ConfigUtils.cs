/*
 * Applies override settings to a loaded BelroDorConfiguration by passing it through JSON.
 */
using System;
using BelroDor.AzureDevOps;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Configuration
{
    public static class ConfigUtils
    {
        public static string GetConfigurationString(BelroDorConfiguration configuration)
        {
            return JsonNetConfigDeserializer.GetConfigurationString(configuration);
        }

        /// <summary>
        /// Each override is written into a copy of the serialized current config and also into an
        /// empty file. The config is then reset and reloaded from the merged copy. The empty file
        /// ends up holding only the overrides, and that is what the callback receives. Null or
        /// empty overrides return early, without touching the config or calling back.
        /// </summary>
        public static void OverrideConfigSettings(BelroDorConfiguration config, string[] configOverrides, Action<string> reportAppliedSettings = null)
        {
            if (configOverrides == null || configOverrides.Length == 0)
                return;

            var baseConfigStateFile = new WritableJsonFile(new InMemoryWritableTextFile(GetConfigurationString(config)));
            var newConfigStateFile = new WritableJsonFile(new InMemoryWritableTextFile(null));
            foreach (var configOverride in configOverrides)
            {
                baseConfigStateFile.SetConfigValue(configOverride);
                newConfigStateFile.SetConfigValue(configOverride);
            }
            var loader = new BelroDorConfigurationLoader();
            config.Reset();
            loader.LoadFromJsonString(baseConfigStateFile.FileContent, config);

            if (reportAppliedSettings != null)
                reportAppliedSettings(newConfigStateFile.FileContent);
        }
    }
}

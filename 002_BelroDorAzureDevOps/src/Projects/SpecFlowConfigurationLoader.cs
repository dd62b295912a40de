/*
 * Reads the feature language from a SpecFlow configuration file and returns it as a culture,
 * together with the path it came from. The file format is chosen by file name, compared
 * case-insensitively: App.config is read as XML and specflow.json as JSON. A missing file returns
 * settings with both values null. Any existing file starts from en-US, so a file with another
 * name, or one that names no language, still yields en-US, though its path is not recorded.
 * Malformed XML or JSON is not caught, so the parser's exception reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelroDor.AzureDevOps.Projects
{
    public class SpecFlowConfigurationSettings
    {
        public string SourceConfigurationFile { get; set; }
        public System.Globalization.CultureInfo DefaultFeatureLanguage { get; set; }
    }

    public class SpecFlowConfigurationLoader
    {
        public const string SpecFlowJsonConfigFileName = "specflow.json";
        public const string SpecFlowAppConfigFileName = "App.config";

        public SpecFlowConfigurationSettings LoadSpecFlowConfiguration(string configurationFilePath)
        {
            var configurationSettings = new SpecFlowConfigurationSettings();

            if (File.Exists(configurationFilePath))
            {
                var configuration = new DeveroomConfiguration();
                var filename = Path.GetFileName(configurationFilePath);
                if (SpecFlowAppConfigFileName.Equals(filename, StringComparison.InvariantCultureIgnoreCase))
                {
                    configurationSettings.SourceConfigurationFile = configurationFilePath;
                    LoadFromSpecFlowXmlConfig(configurationFilePath, configuration);
                }

                if (SpecFlowJsonConfigFileName.Equals(filename, StringComparison.InvariantCultureIgnoreCase))
                {
                    configurationSettings.SourceConfigurationFile = configurationFilePath;
                    LoadFromSpecFlowJsonConfig(configurationFilePath, configuration);
                }
                // An unknown culture name is swallowed and leaves DefaultFeatureLanguage null
                // rather than falling back to en-US.
                try
                {
                    configurationSettings.DefaultFeatureLanguage = System.Globalization.CultureInfo.GetCultureInfo(configuration.DefaultFeatureLanguage);
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                }
            }

            return configurationSettings;
        }

        private class DeveroomConfiguration
        {
            /// <summary>
            /// Starting value, kept whenever the file gives no language.
            /// </summary>
            public string DefaultFeatureLanguage { get; set; } = "en-US";
            public string ConfiguredBindingCulture { get; set; }
        }


        /// <summary>
        /// Returns the value of the first attribute the XPath selects. It returns null when the
        /// expression yields no node set or no attribute, e.g. when the language element is absent.
        /// </summary>
        private string XPathEvaluateAttribute(XDocument doc, string xpath)
        {
            var xPathEvaluate = System.Xml.XPath.Extensions.XPathEvaluate(doc, xpath);
            var xPathResultEnumerable = xPathEvaluate as System.Collections.IEnumerable;
            if (xPathResultEnumerable == null)
            {
                return null;
            }
            var xPathResultEnumerator = xPathResultEnumerable.OfType<XAttribute>();
            if (xPathResultEnumerator == null)
            {
                return null;
            }
            var xPathResult = xPathResultEnumerator.FirstOrDefault();
            return xPathResult?.Value;
        }

        private void LoadFromSpecFlowXmlConfig(string configSourceFilePath, DeveroomConfiguration configuration)
        {
            var doc = XDocument.Parse(File.ReadAllText(configSourceFilePath));

            var specFlowFeatureLanguage = XPathEvaluateAttribute(doc, "/configuration/specFlow/language/@feature");

            // Only a present attribute overrides the en-US default.
            if (specFlowFeatureLanguage != null)
            {
                configuration.DefaultFeatureLanguage = specFlowFeatureLanguage;
            }

            var specFlowBindingCulture = XPathEvaluateAttribute(doc, "/configuration/specFlow/bindingCulture/@name");

            if (specFlowBindingCulture != null)
            {
                configuration.ConfiguredBindingCulture = specFlowBindingCulture;
            }
        }

        private void LoadFromSpecFlowJsonConfig(string configSourceFilePath, DeveroomConfiguration configuration)
        {
            var specFlowJsonDocument = JObject.Parse(File.ReadAllText(configSourceFilePath));

            // Values inside the specFlow section are applied first and root-level values second,
            // so the root wins when both are set. E.g.
            // {"specFlow":{"language":{"feature":"de-DE"}},"language":{"feature":"fr-FR"}} yields
            // fr-FR.
            var specFlowJsonConfig = specFlowJsonDocument["specFlow"];
            if (specFlowJsonConfig != null)
            {
                UpdateFromJsonConfigRoot(specFlowJsonConfig, configuration);
            }

            UpdateFromJsonConfigRoot(specFlowJsonDocument, configuration);
        }

        private static void UpdateFromJsonConfigRoot(JToken jsonConfigRoot, DeveroomConfiguration configuration)
        {
            // The null-conditional read leaves the setting untouched when the language object or
            // its feature value is missing.
            var language = (string)jsonConfigRoot["language"]?["feature"];
            if (language != null)
            {
                configuration.DefaultFeatureLanguage = language;
            }

            var bindingCulture = (string)jsonConfigRoot["bindingCulture"]?["name"];
            if (bindingCulture != null)
            {
                configuration.ConfiguredBindingCulture = bindingCulture;
            }
        }
    }
}

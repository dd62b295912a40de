/*
 * Reads the default feature-file language from a SpecFlow configuration file, either an XML
 * App.config or a specflow.json. The parser is chosen by file name, compared without regard to
 * case. Each parser writes into a private settings holder that starts with "en-US" and overwrites
 * only the values it finds. The chosen language is then turned into a CultureInfo for the returned
 * settings.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class SpecFlowConfigurationLoader
    {
        public const string SpecFlowJsonConfigFileName = "specflow.json";
        public const string SpecFlowAppConfigFileName = "App.config";

        public SpecFlowConfigurationSettings LoadSpecFlowConfiguration(string configurationFilePath)
        {
            var result = new SpecFlowConfigurationSettings();

            // A missing file yields settings with both properties null. An existing file with any
            // other name leaves SourceConfigurationFile null but still reports the "en-US"
            // default.
            if (File.Exists(configurationFilePath))
            {
                var configuration = new DeveroomConfiguration();

                var fileName = Path.GetFileName(configurationFilePath);
                if (SpecFlowAppConfigFileName.Equals(fileName, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    result.SourceConfigurationFile = configurationFilePath;
                    LoadFromSpecFlowXmlConfig(configurationFilePath, configuration);
                }

                if (SpecFlowJsonConfigFileName.Equals(fileName, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    result.SourceConfigurationFile = configurationFilePath;
                    LoadFromSpecFlowJsonConfig(configurationFilePath, configuration);
                }

                // An unknown culture name is ignored, leaving DefaultFeatureLanguage null rather
                // than failing the load.
                try
                {
                    result.DefaultFeatureLanguage = CultureInfo.GetCultureInfo(configuration.DefaultFeatureLanguage);
                }
                catch (CultureNotFoundException)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// XPathEvaluate returns an object; for an attribute path it is a node sequence. The value
        /// of its first attribute is returned, or null when nothing matches.
        /// </summary>
        string XPathEvaluateAttribute(XDocument doc, string xpath)
        {
            return (doc.XPathEvaluate(xpath) as System.Collections.IEnumerable)
                    ?.OfType<XAttribute>()
                    ?.FirstOrDefault()
                    ?.Value;
        }

        private void LoadFromSpecFlowXmlConfig(string configSourceFilePath, DeveroomConfiguration configuration)
        {
            var xmlContent = XDocument.Parse(File.ReadAllText(configSourceFilePath));
            var defaultFeatureLanguage = XPathEvaluateAttribute(xmlContent, "/configuration/specFlow/language/@feature");
            if (defaultFeatureLanguage != null)
                configuration.DefaultFeatureLanguage = defaultFeatureLanguage;
            var configuredBindingCulture = XPathEvaluateAttribute(xmlContent, "/configuration/specFlow/bindingCulture/@name");
            if (configuredBindingCulture != null)
                configuration.ConfiguredBindingCulture = configuredBindingCulture;
        }

        private void LoadFromSpecFlowJsonConfig(string configSourceFilePath, DeveroomConfiguration configuration)
        {
            var jsonContent = JObject.Parse(File.ReadAllText(configSourceFilePath));
            // The specFlow section is applied first and the root second, so root-level keys win:
            // with a section language of "de-DE" and a root language of "fr-FR", the result is
            // "fr-FR".
            var specFlowSection = jsonContent["specFlow"];
            if (specFlowSection != null)
            {
                UpdateFromJsonConfigRoot(specFlowSection, configuration);
            }

            UpdateFromJsonConfigRoot(jsonContent, configuration);
        }

        private static void UpdateFromJsonConfigRoot(JToken jsonConfigRoot, DeveroomConfiguration configuration)
        {
            // The null-conditional index returns null when "language" or "feature" is absent, and
            // the cast keeps that null, so the previous value stays.
            var defaultFeatureLanguage = (string)jsonConfigRoot["language"]?["feature"];
            if (defaultFeatureLanguage != null)
                configuration.DefaultFeatureLanguage = defaultFeatureLanguage;
            var configuredBindingCulture = (string)jsonConfigRoot["bindingCulture"]?["name"];
            if (configuredBindingCulture != null)
                configuration.ConfiguredBindingCulture = configuredBindingCulture;
        }

        private class DeveroomConfiguration
        {
            public string ConfiguredBindingCulture { get; set; }
            /// <summary>
            /// The fallback used when no configuration names a feature language.
            /// </summary>
            public string DefaultFeatureLanguage { get; set; } = "en-US";
        }
    }
}

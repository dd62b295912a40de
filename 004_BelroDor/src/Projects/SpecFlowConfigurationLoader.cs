/*
 * Reads feature language and binding culture from a SpecFlow-style App.config XML file or JSON
 * configuration file. LoadConfiguration picks the format from the file name and fills a
 * DeveroomConfiguration through the matching reader. It then turns the feature language into a
 * CultureInfo on the returned settings. Subclasses extend the name dispatch by overriding
 * LoadConfigurationFromFile.
 */
#nullable enable
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using BelroDor.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelroDor.Projects
{
    public class SpecFlowConfigurationLoader
    {
        public const string SpecFlowJsonConfigFileName = "specflow.json";
        public const string SpecFlowAppConfigFileName = "App.config";

        /// <summary>
        /// Working state for one load. The feature language starts as "en-US" and is replaced only
        /// by a value found in the file.
        /// </summary>
        protected class DeveroomConfiguration
        {
            public string DefaultFeatureLanguage { get; set; } = "en-US";

            public string? ConfiguredBindingCulture { get; set; }
        }

        public DotNetBddConfigurationSettings LoadConfiguration(string configurationFilePath, IFileSystem fileSystem)
        {
            DotNetBddConfigurationSettings dotNetBddConfiguration = new DotNetBddConfigurationSettings();
            // A missing file leaves the new settings untouched.
            if (fileSystem.File.Exists(configurationFilePath))
            {
                DeveroomConfiguration configuration = new DeveroomConfiguration();
                var fileName = Path.GetFileName(configurationFilePath);
                // Parse errors from the readers are not caught here.
                LoadConfigurationFromFile(configurationFilePath, fileName, dotNetBddConfiguration, configuration, fileSystem);
                try
                {
                    // Any existing file reaches this point, even one whose name matched no reader,
                    // so such a file gets "en-US". An unknown culture name leaves the settings'
                    // language as it was.
                    dotNetBddConfiguration.DefaultFeatureLanguage = CultureInfo.GetCultureInfo(configuration.DefaultFeatureLanguage);
                }
                catch (CultureNotFoundException) { }
            }
            return dotNetBddConfiguration;
        }

        protected virtual void LoadConfigurationFromFile(string configurationFilePath, string fileName, DotNetBddConfigurationSettings dotNetBddConfiguration, DeveroomConfiguration configuration, IFileSystem fileSystem)
        {
            // File names match ignoring case; a name that matches neither constant loads nothing.
            if (SpecFlowAppConfigFileName.Equals(fileName, StringComparison.InvariantCultureIgnoreCase))
            {
                dotNetBddConfiguration.SourceConfigurationFile = configurationFilePath;
                LoadFromSpecFlowXmlConfig(configurationFilePath, configuration, fileSystem);
            }
            if (SpecFlowJsonConfigFileName.Equals(fileName, StringComparison.InvariantCultureIgnoreCase))
            {
                dotNetBddConfiguration.SourceConfigurationFile = configurationFilePath;
                LoadFromSpecFlowJsonConfig(configurationFilePath, configuration, fileSystem);
            }
        }

        private string? XPathEvaluateAttribute(XDocument doc, string xpath)
        {
            // XPathEvaluate returns an object. Only an enumerable result is searched, and the
            // first attribute in it supplies the value; otherwise the result is null.
            if (!(doc.XPathEvaluate(xpath) is IEnumerable nodeIterator))
                return null;
            var attr = nodeIterator.OfType<XAttribute>().FirstOrDefault();
            return attr?.Value;
        }

        private void LoadFromSpecFlowXmlConfig(string configSourceFilePath, DeveroomConfiguration configuration, IFileSystem fileSystem)
        {
            var doc = XDocument.Parse(fileSystem.File.ReadAllText(configSourceFilePath));

            var defaultFeatureLanguageValue = XPathEvaluateAttribute(doc, "/configuration/specFlow/language/@feature");
            // An absent attribute keeps the current value rather than clearing it.
            if (defaultFeatureLanguageValue != null)
            {
                configuration.DefaultFeatureLanguage = defaultFeatureLanguageValue;
            }
            
            var bindingCultureValue = XPathEvaluateAttribute(doc, "/configuration/specFlow/bindingCulture/@name");
            if (bindingCultureValue != null)
            {
                configuration.ConfiguredBindingCulture = bindingCultureValue;
            }
        }


        protected void LoadFromSpecFlowJsonConfig(string configSourceFilePath, DeveroomConfiguration configuration, IFileSystem fileSystem)
        {
            // Invalid JSON makes JObject.Parse throw, and that exception is not handled here.
            var json = JObject.Parse(fileSystem.File.ReadAllText(configSourceFilePath));
            var specFlowRoot = json["specFlow"];
            if (specFlowRoot != null)
            {
                UpdateFromJsonConfigRoot(specFlowRoot, configuration);
            }
            // The root is applied after the "specFlow" section, so root values win.
            // {"specFlow":{"language":{"feature":"de-DE"}},"language":{"feature":"fr-FR"}} yields
            // "fr-FR".
            UpdateFromJsonConfigRoot(json, configuration);
        }

        private static void UpdateFromJsonConfigRoot(JToken jsonConfigRoot, DeveroomConfiguration configuration)
        {
            // The null-conditional index yields null when "language" is absent, so a missing key
            // leaves the current value unchanged.
            var defaultFeatureLanguageValue = (string?) jsonConfigRoot["language"]?["feature"];
            if (defaultFeatureLanguageValue != null)
            {
                configuration.DefaultFeatureLanguage = defaultFeatureLanguageValue;
            }
            var bindingCultureValue = (string?) jsonConfigRoot["bindingCulture"]?["name"];
            if (bindingCultureValue != null)
            {
                configuration.ConfiguredBindingCulture = bindingCultureValue;
            }
        }
    }
}

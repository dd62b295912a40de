/*
 * Holds a BDD project's source configuration file path and its default feature-language culture.
 */
using System.Globalization;
using BelroDor.Configuration;
using BelroDor.IO;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    public class DotNetBddConfigurationSettings
    {
        public string SourceConfigurationFile { get; set; }
        public CultureInfo DefaultFeatureLanguage { get; set; }
    }
}

/*
 * Holds where feature files are read from and checks that the chosen source type fits the path
 * settings. Type defaults to AutoDetect, which matches none of the type rules in
 * CheckConfiguration, so for it only the path existence checks apply.
 */
using System;

namespace BelroDor.AzureDevOps.Configuration
{
    public class FeatureFileSourceConfiguration
    {
        public string Type { get; set; } = "AutoDetect";
        public string FilePath { get; set; }

        public string Folder { get; set; }

        /// <summary>
        /// Compares case-insensitively with the invariant culture, so 'listfile' matches
        /// 'ListFile'; a null Type matches no type.
        /// </summary>
        public bool IsType(string type)
        {
            return type.Equals(Type, StringComparison.InvariantCultureIgnoreCase);
        }

        public void CheckConfiguration()
        {
            if (IsType("ListFile") && string.IsNullOrWhiteSpace(FilePath))
            {
                throw new BelroDorConfigurationException("'filePath' must be specified when type is 'listFile'");
            }

            if (IsType("StdIn") && !string.IsNullOrWhiteSpace(FilePath))
            {
                throw new BelroDorConfigurationException("'filePath' cannot be specified when type is 'stdIn'");
            }

            if (IsType("Folder") && !string.IsNullOrWhiteSpace(FilePath))
            {
                throw new BelroDorConfigurationException("'filePath' cannot be specified when type is 'folder'. Use 'folder' instead. If the 'filePath' setting is specified in a parent configuration file, set it to 'null' in the configuration file where you override the 'featureFileSource' setting.");
            }

            // These run after the type rules, so a wrong type and path combination is reported
            // before any path lookup.
            BelroDorConfigurationLoader.CheckPathExists(FilePath, "local/featureFileSource/filePath", false);
            BelroDorConfigurationLoader.CheckPathExists(Folder, "local/featureFileSource/folder", true);
        }
    }
}

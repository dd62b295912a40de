/*
 * Keeps only obsolete feature-file settings, each pointing to a replacement under "local", with
 * Type defaulting to "AutoDetect".
 */
using System;

namespace BelroDor.Configuration
{
    public class FeatureFileSourceConfiguration
    {
        [Obsolete("Use local/projectFilePath instead")]
        public string FilePath { get; set; }

        [Obsolete("Use local/folder instead")]
        public string Folder { get; set; }

        [Obsolete("Use local/projectType instead")]
        public string Type { get; set; } = "AutoDetect";

        /// <summary>
        /// Marked obsolete as an error, so any call fails to compile. The comparison ignores case,
        /// so "autodetect" matches the default.
        /// </summary>
        [Obsolete("Use local/IsType instead", true)]
        public bool IsType(string type)
        {
            return type.Equals(Type, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

using System;
using System.Linq;
using static BelroDor.Configuration.BelroDorConfigurationLoader;

namespace BelroDor.Configuration
{
    public class AttachmentsConfiguration
    {
        /// <summary>
        /// Indicates if attachment upload is enabled or not.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Relative tag prefixes to extract attachment tags instead of the default 'attachment:' tag prefix.
        /// </summary>
        public string[] TagPrefixes { get; set; }

        /// <summary>
        /// The base folder to be used instead of the project folder when resolving relative paths for attachments.
        /// </summary>
        public string BaseFolder { get; set; }

        public void CheckConfiguration(IFileSystemActions fileSystemActions)
        {
            // The prefix rule only applies when attachments are enabled, so a disabled section is
            // never rejected over its prefixes.
            if (Enabled && TagPrefixes != null && TagPrefixes.Any(tp => tp.Contains(":")))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.InvalidTagPrefix, "'synchronization/attachments/tagPrefix[]' items must not contain ':'.");
            }

            if (!Enabled)
            {
                return;
            }

            // Only an enabled section requires its base folder to exist.
            CheckPathExists(fileSystemActions, BaseFolder, "synchronization/attachments/baseFolder", true);
        }
    }
}

/*
 * Validates the attachment-synchronization settings. When enabled, no tag prefix may contain a
 * colon and the base folder must exist as a folder. When disabled, nothing is checked.
 */
using System;
using System.Linq;

namespace BelroDor.AzureDevOps.Configuration
{
    public class AttachmentsConfiguration
    {
        public bool Enabled { get; set; }

        public string[] TagPrefixes { get; set; }

        public string BaseFolder { get; set; }

        public void CheckConfiguration()
        {
            if (Enabled && TagPrefixes != null)
            {
                if (TagPrefixes.Any(tp => tp.Contains(":")))
                {
                    throw new BelroDorConfigurationException("'synchronization/attachments/tagPrefix[]' items must not contain ':'.");
                }
            }

            // The prefix check above is itself gated on Enabled, so a disabled section with
            // colon-bearing prefixes still passes.
            if (!Enabled)
                return;

            BelroDorConfigurationLoader.CheckPathExists(BaseFolder, "synchronization/attachments/baseFolder", isFolder: true);

        }
    }
}

/*
 * Describes how scenarios link to work items through tags; the only required setting is the tag
 * prefix.
 */
using System;

namespace BelroDor.AzureDevOps.Configuration
{
    public class LinkConfiguration
    {
        public string TargetWorkItemType { get; set; }
        public string TagPrefix { get; set; }
        public string Relationship { get; set; }

        /// <summary>
        /// Marked obsolete, and CheckConfiguration does not read it.
        /// </summary>
        [Obsolete("Link Mode setting has been deprecated (#570)")]
        public string Mode { get; set; }

        public string LinkTemplate { get; set; }

        public void CheckConfiguration()
        {
            // Null or empty fails, but a prefix of only whitespace passes this check.
            if (string.IsNullOrEmpty(TagPrefix))
            {
                throw new BelroDorConfigurationException("'tagPrefix' for links must be specified");
            }
        }
    }
}

using System;
using System.Globalization;
using BelroDor.Synchronization;

namespace BelroDor
{
    public partial class BelroDorSettings
    {
        /// <summary>
        /// The language of source documents that do not name one: the feature language.
        /// </summary>
        public CultureInfo DefaultDocumentLanguage => DefaultFeatureLanguage;

        public ResourceLinkSpecification[] ResourceLinkSpecifications { get; set; } = Array.Empty<ResourceLinkSpecification>();
    }

    public static class BelroDorSettingsExtensions
    {
        /// <summary>
        /// A direct cast: any other IBelroDorSettings implementation throws InvalidCastException here.
        /// </summary>
        public static BelroDorSettings AsSyncSettings(this IBelroDorSettings settings)
        {
            return (BelroDorSettings)settings;
        }
    }
}

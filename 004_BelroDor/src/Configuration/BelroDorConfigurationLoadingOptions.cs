/*
 * Bit flags recording where a configuration was loaded from; several sources combine with bitwise
 * OR, for example 1 | 8 = 9, and zero means no known source.
 */
using System;

namespace BelroDor.Configuration
{
    [Flags]
    public enum BelroDorConfigurationLoadingOptions
    {
        UnknownSource = 0,
        DefaultConfigurationFile = 1,
        CustomConfigurationFile = 2,
        UserSpecificConfigurationLoaded = 4,
        ParentConfigurationLoaded = 8,
        ConfigOverride = 16,
    }
}

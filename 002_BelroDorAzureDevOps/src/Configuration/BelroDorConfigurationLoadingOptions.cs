/*
 * [Flags] enum of configuration sources; each member is a power of two so one value can combine
 * several sources, and zero means unknown.
 */
using System;

namespace BelroDor.AzureDevOps.Configuration;

[Flags]
public enum BelroDorConfigurationLoadingOptions
{
    UnknownSource = 0,
    DefaultConfigurationFile = 1,
    CustomConfigurationFile = 2,
    UserSpecificConfigurationLoaded = 4,
    ParentConfigurationLoaded = 8,
    ConfigOverride = 16
}

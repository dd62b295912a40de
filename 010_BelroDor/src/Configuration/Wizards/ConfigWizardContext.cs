/*
 * Carries state shared between configuration wizard steps: the config file and its writer,
 * product, compatibility version, remote project, user, credential saving choice, and a count of
 * numbered steps run.
 */
using System;

namespace BelroDor.Configuration.Wizards
{
    public abstract class ConfigWizardContext
    {
        public string ConfigFilePath { get; set; }
        public BelroDorProduct Product { get; set; }
        public Version CompatibilityVersion { get; set; }
        public BelroDorConfigFileWriter ConfigFileWriter { get; set; }
        public string ProjectUrl { get; set; }
        public string UserName { get; set; }
        public bool SaveCredentialsToUserConfig { get; set; }
        public int ExecutedNumberedSteps { get; set; }
    }
}

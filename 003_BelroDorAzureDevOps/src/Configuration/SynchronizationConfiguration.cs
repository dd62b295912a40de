/*
 * Groups the synchronization sub-sections, gives each a default and validates them together.
 * CheckConfiguration first replaces null sections through FixEmptyContainers, rejects a blank tag
 * prefix, then calls each section's own check. CalculateFlagsHash packs format and automation
 * choices into a small bit set.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Configuration
{
    public class SynchronizationConfiguration
    {
        public const string DEFAULT_TAG_PREFIX = "tc";

        public string TestCaseTagPrefix { get; set; } = DEFAULT_TAG_PREFIX;

        public bool DisableLocalChanges { get; set; }

        public PullConfiguration Pull { get; set; } = new PullConfiguration();
        public AutomationConfiguration Automation { get; set; } = new AutomationConfiguration();
        public StateConfiguration State { get; set; } = new StateConfiguration();
        public PathConfiguration AreaPath { get; set; } = new PathConfiguration();
        public PathConfiguration IterationPath { get; set; } = new PathConfiguration();
        public List<LinkConfiguration> Links { get; set; } = new List<LinkConfiguration>();

        public FormatConfiguration Format { get; set; } = new FormatConfiguration();
        public AttachmentsConfiguration Attachments { get; set; } = new AttachmentsConfiguration();

        /// <summary>
        /// Deserialized input can set a section to null; each such section is replaced by a default
        /// instance so the checks and later reads do not dereference null.
        /// </summary>
        internal void FixEmptyContainers()
        {
            Pull ??= new PullConfiguration();
            Automation ??= new AutomationConfiguration();
            State ??= new StateConfiguration();
            AreaPath ??= new PathConfiguration();
            IterationPath ??= new PathConfiguration();
            Links ??= new List<LinkConfiguration>();
            Format ??= new FormatConfiguration();
            Attachments ??= new AttachmentsConfiguration();
        }

        public void CheckConfiguration()
        {
            FixEmptyContainers();

            // Whitespace-only prefixes are rejected as well, although the message mentions only
            // null.
            if (String.IsNullOrWhiteSpace(this.TestCaseTagPrefix))
                throw new BelroDorConfigurationException($"'tagPrefix' cannot be set to null");

            this.Pull.CheckConfiguration();
            this.Automation.CheckConfiguration();
            this.State.CheckConfiguration();
            this.AreaPath.CheckConfiguration();
            this.IterationPath.CheckConfiguration();
            // Every link entry is checked; an empty list passes.
            this.Links.ForEach(l => l.CheckConfiguration());
            this.Format.CheckConfiguration();
            this.Attachments.CheckConfiguration();
        }

        /// <summary>
        /// Each setting owns one bit, and the two prefix bits and the automation bit are set when
        /// that feature is off. Example: expected result on, data tables not as text, background
        /// prefix on, title prefix off, automation enabled, and an outline with another strategy
        /// gives 1 + 8 + 32 = 41.
        /// </summary>
        public int CalculateFlagsHash(bool isScenarioOutline)
        {
            var flags = 0;
            flags += Format.UseExpectedResult ? 0b_1 : 0;
            flags += Format.SyncDataTableAsText ? 0b_10 : 0;
            flags += !Format.PrefixBackgroundSteps ? 0b_100 : 0;
            flags += !Format.PrefixTitle ? 0b_1000 : 0;
            flags += !Automation.Enabled ? 0b_10000 : 0;

            // The merge bit applies only to scenario outlines with automation on and a strategy
            // other than suite-based execution with outline wrappers.
            var mergeScenarioOutlines = isScenarioOutline && Automation.Enabled && Automation.TestExecutionStrategy != TestExecutionStrategy.TestSuiteBasedExecutionWithScenarioOutlineWrappers;
            flags += mergeScenarioOutlines ? 0b_100000 : 0;
            return flags;
        }
    }
}

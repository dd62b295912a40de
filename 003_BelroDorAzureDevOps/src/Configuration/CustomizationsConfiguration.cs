/*
 * Groups optional customizations, each a nested settings class that inherits one Enabled flag from
 * an abstract base. All six are created with defaults, so a JSON file only needs to name the ones
 * it turns on. CheckConfiguration first replaces null members. It then requires each enabled
 * customization to carry the data it needs, and makes publishing to all suites exclude the finer
 * suite options. A disabled customization is never validated, whatever its other fields hold.
 */
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Configuration
{
    public class CustomizationsConfiguration
    {
        /// <summary>
        /// Enabled defaults to false, so every customization stays off unless the JSON sets it.
        /// </summary>
        public abstract class CustomizationConfiguration
        {
            public bool Enabled { get; set; }
        }

        public class BranchTagConfiguration : CustomizationConfiguration
        {
            public string Prefix { get; set; }
        }

        public class FieldDefaultsConfiguration : CustomizationConfiguration
        {
            /// <summary>
            /// Values are untyped objects, so any JSON value type is accepted; an enabled
            /// FieldDefaults needs at least one entry.
            /// </summary>
            public Dictionary<string, object> DefaultValues { get; set; } = new Dictionary<string, object>();
        }

        public class CustomFieldUpdatesConfiguration : CustomizationConfiguration
        {
            public Dictionary<string, object> Updates { get; set; } = new Dictionary<string, object>();
        }

        public class IgnoreTestCaseStepsConfiguration : CustomizationConfiguration
        {
            /// <summary>
            /// Null and an empty array are treated alike: both fail the check when this
            /// customization is enabled.
            /// </summary>
            public string[] IgnoredPrefixes { get; set; }
        }

        public class MultiSuitePublishTestResultsConfiguration : CustomizationConfiguration
        {
            /// <summary>
            /// Zero is taken as not set, so an enabled MultiSuitePublishTestResults must name a
            /// nonzero plan.
            /// </summary>
            public int TestPlanId { get; set; }
            public string[] Suites { get; set; }
            public bool IncludeSubSuites { get; set; }
            public bool PublishToAllSuites { get; set; }
            public bool PublishToRequirementBasedTestSuites { get; set; }

            public string[] LinkTagPrefixes { get; set; }
        }

        public class TagTextMapTransformationConfiguration : CustomizationConfiguration
        {
            public Dictionary<string, string> TextMap { get; set; } = new Dictionary<string, string>();
        }

        public BranchTagConfiguration BranchTag { get; set; } = new BranchTagConfiguration();
        public FieldDefaultsConfiguration FieldDefaults { get; set; } = new FieldDefaultsConfiguration();
        public IgnoreTestCaseStepsConfiguration IgnoreTestCaseSteps { get; set; } = new IgnoreTestCaseStepsConfiguration();
        public CustomFieldUpdatesConfiguration CustomFieldUpdates { get; set; } = new CustomFieldUpdatesConfiguration();
        public MultiSuitePublishTestResultsConfiguration MultiSuitePublishTestResults { get; set; } = new MultiSuitePublishTestResultsConfiguration();
        public TagTextMapTransformationConfiguration TagTextMapTransformation { get; set; } = new TagTextMapTransformationConfiguration();

        /// <summary>
        /// Besides the customization objects, only DefaultValues and Suites are filled in; Updates,
        /// TextMap and IgnoredPrefixes can stay null, which is why their checks test for null
        /// explicitly.
        /// </summary>
        private void FixEmptyContainers()
        {
            BranchTag = BranchTag ?? new BranchTagConfiguration();
            FieldDefaults = FieldDefaults ?? new FieldDefaultsConfiguration();
            FieldDefaults.DefaultValues = FieldDefaults.DefaultValues ?? new Dictionary<string, object>();
            IgnoreTestCaseSteps = IgnoreTestCaseSteps ?? new IgnoreTestCaseStepsConfiguration();
            CustomFieldUpdates = CustomFieldUpdates ?? new CustomFieldUpdatesConfiguration();
            MultiSuitePublishTestResults = MultiSuitePublishTestResults ?? new MultiSuitePublishTestResultsConfiguration();
            // Makes sure the Length test in the all-suites rule below cannot run on a null array.
            MultiSuitePublishTestResults.Suites = MultiSuitePublishTestResults.Suites ?? new string[0];
            TagTextMapTransformation = TagTextMapTransformation ?? new TagTextMapTransformationConfiguration();
        }

        public void CheckConfiguration()
        {
            FixEmptyContainers();

            // Whitespace-only prefixes count as missing, e.g. Prefix "  " with Enabled true
            // throws.
            if (BranchTag.Enabled && string.IsNullOrWhiteSpace(BranchTag.Prefix))
                throw new BelroDorConfigurationException("'prefix' in 'branchTag' must be specified, except 'enabled' is set to false.");

            if (IgnoreTestCaseSteps.Enabled)
            {
                if (IgnoreTestCaseSteps.IgnoredPrefixes == null || IgnoreTestCaseSteps.IgnoredPrefixes.Length == 0)
                    throw new BelroDorConfigurationException("'ignoredPrefixes' in 'ignoreTestCaseSteps' must be specified, except 'enabled' is set to false.");
            }

            if (TagTextMapTransformation.Enabled)
            {
                if (TagTextMapTransformation.TextMap == null || TagTextMapTransformation.TextMap.Count == 0)
                    throw new BelroDorConfigurationException("'textMap' in 'tagTextMapTransformation' must be specified, except 'enabled' is set to false.");
            }

            if (FieldDefaults.Enabled)
            {
                if (FieldDefaults.DefaultValues == null || FieldDefaults.DefaultValues.Count == 0)
                    throw new BelroDorConfigurationException("'defaultValues' in 'fieldDefaults' must be specified, except 'enabled' is set to false.");
            }

            if (CustomFieldUpdates.Enabled)
            {
                if (CustomFieldUpdates.Updates == null || CustomFieldUpdates.Updates.Count == 0)
                    throw new BelroDorConfigurationException("'updates' in 'customFieldUpdates' must be specified, except 'enabled' is set to false.");
            }

            // Runs before the all-suites rule, so an enabled entry with no plan reports the plan
            // error even if other options also clash.
            if (MultiSuitePublishTestResults.Enabled && MultiSuitePublishTestResults.TestPlanId == 0)
            {
                throw new BelroDorConfigurationException("'testPlanId' in 'multiSuitePublishTestResults' must be specified, except 'enabled' is set to false.");
            }

            // PublishToAllSuites excludes the others: Enabled and PublishToAllSuites true with
            // Suites ["Smoke"] throws, while the same with empty Suites and both other flags false
            // passes.
            if (MultiSuitePublishTestResults.Enabled && MultiSuitePublishTestResults.PublishToAllSuites &&
                (MultiSuitePublishTestResults.IncludeSubSuites || MultiSuitePublishTestResults.PublishToRequirementBasedTestSuites ||
                 MultiSuitePublishTestResults.Suites.Length != 0))
            {
                throw new BelroDorConfigurationException("When 'publishToAllSuites' in 'multiSuitePublishTestResults' is set to 'true', 'includeSubSuites', 'publishToRequirementBasedTestSuites' and 'suites' cannot be specified.");
            }
        }
    }
}

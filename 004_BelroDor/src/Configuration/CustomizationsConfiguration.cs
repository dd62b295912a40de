/*
 * Holds the optional customizations for synchronization and test-result publishing as one settings
 * object, with one nested class per customization that carries its own Enabled switch and options.
 * Validation starts at CheckConfiguration. It first replaces null sub-objects and arrays with
 * empty defaults, then calls the virtual per-customization check on each enabled entry, then runs
 * the cross-field rules for each customization in a fixed order. Every rule fails by throwing a
 * BelroDorConfigurationException with a ConfigErrorCode, so the first broken rule ends validation.
 * Item types such as requirement, link and additional-step entries validate themselves and are
 * called from their parent's check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BelroDor.Configuration
{
    public class CustomizationsConfiguration
    {
        /// <summary>
        /// Base for each switchable customization. Enabled decides whether the outer
        /// CheckConfiguration validates it, and CheckConfiguration is the per-type hook that the
        /// outer check calls only for enabled entries.
        /// </summary>
        public abstract class CustomizationConfiguration
        {
            public bool Enabled { get; set; }

            /// <summary>
            /// Derives a name from the runtime type rather than a stored field. It strips a
            /// trailing "Configuration" and lowercases the first letter, so BranchTagConfiguration
            /// gives "BranchTag" and then "branchTag". A type whose name lacks the suffix keeps its
            /// full name and only has its first letter lowercased.
            /// </summary>
            public string GetCustomizationName()
            {
                var typeName = GetType().Name.TrimEnd();
                const string configurationSuffix = "Configuration";
                if (typeName.EndsWith(configurationSuffix))
                {
                    typeName = typeName.Substring(0, typeName.Length - configurationSuffix.Length);
                }
                // A type named exactly "Configuration" is reduced to an empty string here, and
                // without this guard typeName[0] would throw IndexOutOfRangeException.
                if (typeName.Length > 0)
                {
                    typeName =  typeName[0].ToString().ToLowerInvariant() + typeName.Substring(1);
                }
                return typeName;
            }

            /// <summary>
            /// The base check does nothing. Only MultiSuitePublishTestResultsConfiguration
            /// overrides it in this file; every other customization is validated inline by the
            /// outer CheckConfiguration.
            /// </summary>
            public virtual void CheckConfiguration()
            {
            }
        }

        /// <summary>
        /// Adds no members; it only marks a customization as belonging to synchronization rather
        /// than to publishing.
        /// </summary>
        public abstract class SyncCustomizationConfiguration : CustomizationConfiguration
        {
        }
        
        /// <summary>
        /// Adds no members; it only marks a customization as belonging to test-result publishing.
        /// </summary>
        public abstract class PublishTestResultsCustomizationConfiguration : CustomizationConfiguration
        {
        }

        /// <summary>
        /// Builds a fresh array from the current property values on every read, and Where filters
        /// it lazily on enumeration. Any null property would therefore throw on c.Enabled, which is
        /// why CheckConfiguration runs FixEmptyContainers first. CustomFieldUpdates,
        /// SynchronizeLinkedArtifactTitles and AddTestCasesToSuites are not in this list.
        /// </summary>
        internal IEnumerable<CustomizationConfiguration> AllEnabledCustomizations => new CustomizationConfiguration[]
        {
            BranchTag,
            FieldDefaults,
            IgnoreTestCaseSteps,
            IgnoreTestCaseTags,
            IgnoreNotSupportedLocalTags,
            MultiSuitePublishTestResults,
            TagTextMapTransformation,
            ResetTestCaseState,
            LinkOnChange,
            SynchronizeLinkedResourceTitles,
            DoNotSynchronizeTitle,
            RequirementSynchronization,
            AdditionalSteps
        }.Where(c => c.Enabled);
        /// <summary>
        /// When enabled, Prefix must be non-blank; the outer CheckConfiguration enforces this.
        /// </summary>
        public class BranchTagConfiguration : SyncCustomizationConfiguration
        {
            public string Prefix { get; set; }
        }

        public class FieldDefaultsConfiguration : SyncCustomizationConfiguration
        {
            /// <summary>
            /// When enabled, the outer check requires at least one entry.
            /// </summary>
            public Dictionary<string, object> DefaultValues { get; set; } = new Dictionary<string, object>();
        }
        
        /// <summary>
        /// Not part of AllEnabledCustomizations and not examined by the outer CheckConfiguration.
        /// </summary>
        public class CustomFieldUpdatesConfiguration : SyncCustomizationConfiguration
        {
            public Dictionary<string, object> Updates { get; set; } = new Dictionary<string, object>();
        }

        public class IgnoreTestCaseStepsConfiguration : SyncCustomizationConfiguration
        {
            /// <summary>
            /// When enabled, this must be non-null with at least one element.
            /// </summary>
            public string[] IgnoredPrefixes { get; set; }
        }
        public class IgnoreTestCaseTagsConfiguration : SyncCustomizationConfiguration
        {
            /// <summary>
            /// When enabled, this must be non-null with at least one element.
            /// </summary>
            public string[] Tags { get; set; }
        }
        
        public class IgnoreNotSupportedLocalTagsConfiguration : SyncCustomizationConfiguration
        {
            /// <summary>
            /// Either list may be used, or neither, but an enabled instance with both non-empty is
            /// rejected. The empty defaults, re-applied by FixEmptyContainers, keep the Length
            /// reads in that check from hitting null.
            /// </summary>
            public string[] SupportedTags { get; set; } = Array.Empty<string>();
            public string[] NotSupportedTags { get; set; } = Array.Empty<string>();
        }
        
        public class MultiSuitePublishTestSuiteConfiguration : TestSuiteConfiguration
        {
            /// <summary>
            /// Lets a bare string stand for a suite entry:
            /// (MultiSuitePublishTestSuiteConfiguration)"Smoke" yields an entry whose TitleSearch
            /// is "Smoke" and whose other settings keep their defaults.
            /// </summary>
            public static explicit operator MultiSuitePublishTestSuiteConfiguration(string name)
            {
                return new MultiSuitePublishTestSuiteConfiguration(){TitleSearch = name};
            }
        }
        public class MultiSuitePublishTestResultsConfiguration : PublishTestResultsCustomizationConfiguration
        {
            [Obsolete("Use 'testPlan' instead")]
            public int? TestPlanId { get; set; }
            public string TestPlan { get; set; }

            public bool IncludeSubSuites { get; set; }
            public bool PublishToAllSuites { get; set; }
            public bool PublishToRequirementBasedTestSuites { get; set; }
            public string[] LinkTagPrefixes { get; set; }

            /// <summary>
            /// The only override of the base hook in this file. The rules run in order: a non-blank
            /// TestPlan, then the exclusivity of PublishToAllSuites, then each suite entry's own
            /// check.
            /// </summary>
            public override void CheckConfiguration()
            {
                base.CheckConfiguration();

                // The outer loop only passes enabled instances, but this early return keeps a
                // direct call on a disabled instance from throwing.
                if (!Enabled)
                    return;

                // Only TestPlan is examined here; the obsolete TestPlanId property is not
                // consulted.
                if (string.IsNullOrWhiteSpace(TestPlan))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.MultiSuitePublishWithoutTestPlanId, $"'testPlan' in 'multiSuitePublishTestResults' must be specified, except 'enabled' is set to false.");
                }

                if (PublishToAllSuites)
                {
                    // Suites.Length assumes a non-null array, which the property initializer and
                    // FixEmptyContainers provide. With PublishToAllSuites true, even one listed
                    // suite or either flag set causes the exception.
                    if (IncludeSubSuites || PublishToRequirementBasedTestSuites || Suites.Length != 0)
                    {
                        throw new BelroDorConfigurationException(ConfigErrorCode.MultiSuitePublishWithInvalidSettings, $"When 'publishToAllSuites' in 'multiSuitePublishTestResults' is set to 'true', 'includeSubSuites', 'publishToRequirementBasedTestSuites' and 'suites' cannot be specified.");
                    }
                }

                foreach (var suite in Suites)
                {
                    // Each suite entry may omit a search criterion (then the test plan's root suite
                    // is meant).
                    suite.CheckConfiguration(allowRootSuite: true);
                }
            }

            public MultiSuitePublishTestSuiteConfiguration[] Suites { get; set; } = Array.Empty<MultiSuitePublishTestSuiteConfiguration>();
        }

        public class TagTextMapTransformationConfiguration : SyncCustomizationConfiguration
        {
            public Dictionary<string, string> TextMap { get; set; } = new Dictionary<string, string>();
        }

        public class ResetTestCaseStateConfiguration : SyncCustomizationConfiguration
        {
            public string State { get; set; }
            public string Condition { get; set; }
        }

        public class LinkOnChangeLinkConfiguration
        {
            public string TargetId { get; set; }
            public string Relationship { get; set; }
            public string LinkTemplate { get; set; }
            public string TargetType { get; set; }

            public void CheckConfiguration()
            {
                // IsNullOrEmpty lets a whitespace-only value such as " " pass, unlike the
                // IsNullOrWhiteSpace checks used elsewhere in this file.
                if (string.IsNullOrEmpty(TargetId))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.LinkOnChangeWithoutTargetId, $"'targetId' for links must be specified");
                }
            }
        }
        
        public class LinkOnChangeConfiguration : SyncCustomizationConfiguration
        {
            /// <summary>
            /// When enabled, the outer check requires at least one link and then validates each
            /// link in list order.
            /// </summary>
            public List<LinkOnChangeLinkConfiguration> Links { get; set; } = new List<LinkOnChangeLinkConfiguration>();
        }
        
        public class SynchronizeLinkedResourceTitlesConfiguration : SyncCustomizationConfiguration
        {
            [Obsolete("Use 'synchronization/linkLabelSeparator'")]
            public string LinkLabelSeparator { get; set; }
            /// <summary>
            /// When enabled, this must contain at least one prefix; the outer check only examines
            /// this property on SynchronizeLinkedResourceTitles.
            /// </summary>
            public string[] LinkTagPrefixes { get; set; }
        }
        
        public class AddTestCasesToSuiteConfiguration : TestSuiteConfiguration
        {
            public string Condition { get; set; }
        }
        
        /// <summary>
        /// Not part of AllEnabledCustomizations and not examined by the outer CheckConfiguration.
        /// </summary>
        public class AddTestCasesToSuitesConfiguration : SyncCustomizationConfiguration
        {
            public string TestPlan { get; set; }
            public List<AddTestCasesToSuiteConfiguration> TestSuites { get; set; } = new List<AddTestCasesToSuiteConfiguration>();
        }
        
        /// <summary>
        /// Has no options; only its Enabled flag matters.
        /// </summary>
        public class DoNotSynchronizeTitleConfiguration : SyncCustomizationConfiguration
        {
        }
        
        /// <summary>
        /// Adds four obsolete flat settings on top of the inherited Links list, so both the old
        /// single-link shape and the links[] shape can be read.
        /// </summary>
        public class LinkOnChangeForRequirementConfiguration : LinkOnChangeConfiguration
        {
            [Obsolete("Use 'links[]/targetId' instead")]
            public string TargetId { get; set; }
            [Obsolete("Use 'links[]/relationship' instead")]
            public string Relationship { get; set; }
            [Obsolete("Use 'links[]/linkTemplate' instead")]
            public string LinkTemplate { get; set; }
            [Obsolete("Use 'links[]/targetType' instead")]
            public string TargetType { get; set; }

            /// <summary>
            /// True as soon as any one of the four flat settings holds a non-empty string. For
            /// example, TargetId = "123" with the rest null gives true, while all four null or ""
            /// gives false.
            /// </summary>
            internal bool ObsoleteUsage => !string.IsNullOrEmpty(TargetId) ||
                                           !string.IsNullOrEmpty(Relationship) ||
                                           !string.IsNullOrEmpty(LinkTemplate) ||
                                           !string.IsNullOrEmpty(TargetType);
        }

        /// <summary>
        /// Feature and Rule use nameof, so their values equal their own names, "Feature" and
        /// "Rule".
        /// </summary>
        public static class RequirementSynchronizationSource
        {
            [Obsolete("Use 'SourceDocument' instead.")]
            public const string ObsoleteTestCaseContainer = "TestCaseContainer";
            public const string Feature = nameof(Feature);
            public const string Rule = nameof(Rule);
        }

        public class RequirementSynchronizationRequirementConfiguration
        {
            public string TargetType { get; set; }
            public string Condition { get; set; }
            public string TagPrefix { get; set; }
            public string AcceptanceCriteriaSeparator { get; set; }
            /// <summary>
            /// Defaults to Feature, the only source under which LinkFolderTests and
            /// LinkContainerTests may be true.
            /// </summary>
            public string Source { get; set; } = RequirementSynchronizationSource.Feature;
            public bool LinkFolderTests { get; set; } = false;
            public bool LinkContainerTests { get; set; } = false;
            public string BranchTagPrefix { get; set; }

            public List<LinkConfiguration> Links { get; set; } = new List<LinkConfiguration>();
            public FieldUpdateConfiguration FieldUpdates { get; set; } = new FieldUpdateConfiguration();
            public LinkOnChangeForRequirementConfiguration LinkOnChange { get; set; } = new LinkOnChangeForRequirementConfiguration();

            [SuppressMessage("Usage", "MA0097", Justification = "Intentionally comparing to a string literal")]
            private void FixEmptyContainers()
            {
                Links ??= new List<LinkConfiguration>();
                FieldUpdates ??= new FieldUpdateConfiguration();
                FieldUpdates.FixEmptyContainers();
                LinkOnChange ??= new LinkOnChangeForRequirementConfiguration();
            }
            /// <summary>
            /// FixEmptyContainers must run first. After it, the four required strings are checked
            /// in order, so the first missing one decides the error code. The configurationWarnings
            /// list is only passed on to each link's own check.
            /// </summary>
            public void CheckConfiguration(List<ConfigurationWarning> configurationWarnings)
            {
                FixEmptyContainers();
                if (string.IsNullOrEmpty(TargetType))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.RequirementsTargetTypeMissing, $"'targetType' for requirements must be specified");
                }
                if (string.IsNullOrEmpty(Condition))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.RequirementsConditionMissing, $"'condition' for requirements must be specified");
                }
                if (string.IsNullOrEmpty(TagPrefix))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.RequirementsTagPrefixMissing, $"'tagPrefix' for requirements must be specified");
                }
                if (string.IsNullOrEmpty(Source))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.RequirementsSourceMissing, $"'source' for requirements cannot be empty");
                }
                // The != comparison is ordinal and case-sensitive, so a Source of "feature" counts
                // as a non-Feature source here. With either linking flag set, that value throws.
                if (Source != RequirementSynchronizationSource.Feature)
                {
                    if (LinkContainerTests || LinkFolderTests)
                    {
                        throw new BelroDorConfigurationException(ConfigErrorCode.RequirementsLinkingNotSupported, $"'linkContainerTests' and 'linkFolderTests' is only supported for '{RequirementSynchronizationSource.Feature}' source type.");
                    }
                }

                Links.ForEach(l =>
                {
                    l.CheckConfiguration(configurationWarnings);

                    // The test is against null, not emptiness, so a link that sets linkTemplate to
                    // "" is still rejected. Each link runs its own check before this one.
                    if (l.TargetType != null || l.LinkTemplate != null)
                    {
                        throw new BelroDorConfigurationException(ConfigErrorCode.RequirementsLinkTargetTypeAndLinkTemplateCannotBeSpecified, $"'targetType' and 'linkTemplate' for requirements links cannot be overridden. Please specify these settings at 'synchronization/links'.");
                    }
                });

                // Safe to call without a null test because FixEmptyContainers has guaranteed an
                // instance.
                FieldUpdates.CheckConfiguration();
            }
        }

        public class RequirementSynchronizationConfiguration : SyncCustomizationConfiguration
        {
            /// <summary>
            /// When enabled, the outer check requires at least one entry, validates each one, and
            /// requires every TagPrefix to be distinct.
            /// </summary>
            public List<RequirementSynchronizationRequirementConfiguration> Requirements { get; set; } = new List<RequirementSynchronizationRequirementConfiguration>();
        }

        public class AdditionalStepsConfiguration : SyncCustomizationConfiguration
        {
            /// <summary>
            /// When enabled, the outer check requires at least one rule and validates each one.
            /// </summary>
            public List<AdditionalStepsRule> Rules { get; set; } = new List<AdditionalStepsRule>();
        }

        public class AdditionalStepsRule
        {
            /// <summary>
            /// Left null when not given, for example by the string conversion below.
            /// </summary>
            public int? Position { get; set; }
            public string Condition { get; set; }
            public string Step { get; set; }
            
            public bool IsOutcomeStep { get; set; }
            
            /// <summary>
            /// Lets a bare string stand for a rule: (AdditionalStepsRule)"Then done" sets Step
            /// only, leaving Position and Condition null and IsOutcomeStep false.
            /// </summary>
            public static explicit operator AdditionalStepsRule(string value)
            {
                return new AdditionalStepsRule() {Step = value};
            }
            
            public void CheckConfiguration()
            {
                // Whitespace-only text such as "  " counts as missing.
                if (string.IsNullOrWhiteSpace(Step))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.AdditionalStepsWithEmptyStep, $"The 'step' has to be specified for 'additionalSteps/rules'.");
                }
            }
        }
        
        // Configuration
        public BranchTagConfiguration BranchTag { get; set;} = new BranchTagConfiguration();

        public FieldDefaultsConfiguration FieldDefaults { get; set; } = new FieldDefaultsConfiguration();

        public IgnoreTestCaseStepsConfiguration IgnoreTestCaseSteps { get; set; } = new IgnoreTestCaseStepsConfiguration();
        public IgnoreTestCaseTagsConfiguration IgnoreTestCaseTags { get; set; } = new IgnoreTestCaseTagsConfiguration();
        public IgnoreNotSupportedLocalTagsConfiguration IgnoreNotSupportedLocalTags { get; set; } = new IgnoreNotSupportedLocalTagsConfiguration();
        [Obsolete("Use 'synchronization/fieldUpdates'")]
        public CustomFieldUpdatesConfiguration CustomFieldUpdates { get; set; } = new CustomFieldUpdatesConfiguration();

        public MultiSuitePublishTestResultsConfiguration MultiSuitePublishTestResults { get; set; } = new MultiSuitePublishTestResultsConfiguration();

        public TagTextMapTransformationConfiguration TagTextMapTransformation { get; set; } = new TagTextMapTransformationConfiguration();
        public ResetTestCaseStateConfiguration ResetTestCaseState { get; set; } = new ResetTestCaseStateConfiguration();

        public LinkOnChangeConfiguration LinkOnChange { get; set; } = new LinkOnChangeConfiguration();
        [Obsolete("Use 'customizations/synchronizeLinkedResourceTitles'")]
        public SynchronizeLinkedResourceTitlesConfiguration SynchronizeLinkedArtifactTitles { get; set; } = new SynchronizeLinkedResourceTitlesConfiguration();
        public SynchronizeLinkedResourceTitlesConfiguration SynchronizeLinkedResourceTitles { get; set; } = new SynchronizeLinkedResourceTitlesConfiguration();

        [Obsolete("Migrated to 'Custom' Test Case hierarchy")]
        public AddTestCasesToSuitesConfiguration AddTestCasesToSuites { get; set; } = new AddTestCasesToSuitesConfiguration();
        public DoNotSynchronizeTitleConfiguration DoNotSynchronizeTitle { get; set; } = new DoNotSynchronizeTitleConfiguration();

        public RequirementSynchronizationConfiguration RequirementSynchronization { get; set; } = new RequirementSynchronizationConfiguration();

        public AdditionalStepsConfiguration AdditionalSteps { get; set; } = new AdditionalStepsConfiguration();

        
        /// <summary>
        /// Must run before anything reads Enabled or Length, since deserialized input can set these
        /// members to null. It does not replace RequirementSynchronization.Requirements or
        /// AdditionalSteps.Rules, so the checks below test those two lists for null themselves.
        /// </summary>
        private void FixEmptyContainers()
        {
            BranchTag ??= new BranchTagConfiguration();
            FieldDefaults ??= new FieldDefaultsConfiguration();
            FieldDefaults.DefaultValues ??= new Dictionary<string, object>();

            IgnoreTestCaseSteps ??= new IgnoreTestCaseStepsConfiguration();
            IgnoreTestCaseTags ??= new IgnoreTestCaseTagsConfiguration();

            IgnoreNotSupportedLocalTags ??= new IgnoreNotSupportedLocalTagsConfiguration();
            IgnoreNotSupportedLocalTags.SupportedTags ??= Array.Empty<string>();
            IgnoreNotSupportedLocalTags.NotSupportedTags ??= Array.Empty<string>();
            
            MultiSuitePublishTestResults ??= new MultiSuitePublishTestResultsConfiguration();

            MultiSuitePublishTestResults.Suites ??= Array.Empty<MultiSuitePublishTestSuiteConfiguration>();

            TagTextMapTransformation ??= new TagTextMapTransformationConfiguration();
            ResetTestCaseState ??= new ResetTestCaseStateConfiguration();

            LinkOnChange ??= new LinkOnChangeConfiguration();
            LinkOnChange.Links ??= new List<LinkOnChangeLinkConfiguration>();
            SynchronizeLinkedResourceTitles ??= new SynchronizeLinkedResourceTitlesConfiguration();
            DoNotSynchronizeTitle ??= new DoNotSynchronizeTitleConfiguration();
            
            RequirementSynchronization ??= new RequirementSynchronizationConfiguration();
            AdditionalSteps ??= new AdditionalStepsConfiguration();
        }

        /// <summary>
        /// The order is fixed: null repair, then the virtual per-customization hooks for enabled
        /// entries, then inline rules for each customization. Any failure throws immediately, so
        /// later rules are not reached.
        /// </summary>
        public void CheckConfiguration(List<ConfigurationWarning> configurationWarnings)
        {
            FixEmptyContainers();
            
            // For the customizations in this file, this loop only does work for an enabled
            // MultiSuitePublishTestResults; the other base hooks are no-ops.
            foreach (var customization in AllEnabledCustomizations)
            {
                customization.CheckConfiguration();
            }

            if (BranchTag.Enabled)
            {
                if (string.IsNullOrWhiteSpace(BranchTag.Prefix))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.BranchTagWithoutPrefix, $"'prefix' in 'branchTag' must be specified, except 'enabled' is set to false.");
                }
            }

            if (IgnoreTestCaseSteps.Enabled)
            {
                if (IgnoreTestCaseSteps.IgnoredPrefixes == null || IgnoreTestCaseSteps.IgnoredPrefixes.Length == 0)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.IgnoreTestCaseStepsWithoutPrefixes, $"'ignoredPrefixes' in 'ignoreTestCaseSteps' must be specified, except 'enabled' is set to false.");
                }
            }

            if (IgnoreTestCaseTags.Enabled)
            {
                if (IgnoreTestCaseTags.Tags == null || IgnoreTestCaseTags.Tags.Length == 0)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.IgnoreTestCaseTagsWithoutTags, $"'tags' in 'ignoreTestCaseTags' must be specified, except 'enabled' is set to false.");
                }
            }

            // Rejects only when the customization is enabled and both lists hold at least one tag.
            // Either list alone, or both empty, passes.
            if (IgnoreNotSupportedLocalTags.Enabled && 
                IgnoreNotSupportedLocalTags.SupportedTags.Length > 0 &&
                IgnoreNotSupportedLocalTags.NotSupportedTags.Length > 0)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.IgnoreNotSupportedLocalTagsWithBothSupportedAndNotSupportedList, $"Both 'supportedTags' and 'nonSupportedTags' in 'ignoreNotSupportedLocalTags' cannot be specified at the same time, except 'enabled' is set to false.");
            }

            if (TagTextMapTransformation.Enabled)
            {
                if (TagTextMapTransformation.TextMap == null || TagTextMapTransformation.TextMap.Count == 0)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.TagTextMapTransformationWithoutTextMap, $"'textMap' in 'tagTextMapTransformation' must be specified, except 'enabled' is set to false.");
                }
            }

            if (FieldDefaults.Enabled)
            {
                if (FieldDefaults.DefaultValues == null || FieldDefaults.DefaultValues.Count == 0)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.FieldDefaultsWithoutList, $"'defaultValues' in 'fieldDefaults' must be specified, except 'enabled' is set to false.");
                }
            }

            // Only State is required; ResetTestCaseState.Condition may stay empty.
            if (ResetTestCaseState.Enabled && string.IsNullOrWhiteSpace(ResetTestCaseState.State))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.ResetTestCaseStateWithoutState, $"'state' in 'resetTestCaseState' must be specified, except 'enabled' is set to false.");
            }

            if (LinkOnChange.Enabled)
            {
                if (LinkOnChange.Links == null || LinkOnChange.Links.Count == 0)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.LinkOnChangeWithoutList, $"'links' in 'linkOnChange' must be specified, except 'enabled' is set to false.");
                }
            }
            // Can iterate without a null test because the block above has already thrown for a
            // null or empty Links list.
            if (LinkOnChange.Enabled)
            {
                LinkOnChange.Links.ForEach(l =>
                {
                    l.CheckConfiguration();
                });
            }

            if (SynchronizeLinkedResourceTitles.Enabled)
            {
                if (SynchronizeLinkedResourceTitles.LinkTagPrefixes == null || SynchronizeLinkedResourceTitles.LinkTagPrefixes.Length == 0)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.SynchronizeLinkedArtifactTitlesWithoutPrefixes, $"'linkTagPrefixes' in 'synchronizeLinkedArtifactTitles' or 'synchronizeLinkedResourceTitles' must be specified and contain at least one item, except 'enabled' is set to false.");
                }
            }
            
            if (RequirementSynchronization.Enabled)
            {
                if (RequirementSynchronization.Requirements == null || RequirementSynchronization.Requirements.Count == 0)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.RequirementsIsNotSpecified, $"'requirements' in 'requirementSynchronization' must be specified, except 'enabled' is set to false.");
                }
            }
            // Depends on the block above having thrown for a null or empty Requirements list. Each
            // requirement is fully validated before uniqueness is tested, so every TagPrefix
            // compared here is non-empty.
            if (RequirementSynchronization.Enabled)
            {
                RequirementSynchronization.Requirements.ForEach(r =>
                {
                    r.CheckConfiguration(configurationWarnings);
                });

                // Distinct uses ordinal, case-sensitive string equality. Prefixes ["Req:", "Req:"]
                // collapse to one against a count of two and throw, while ["Req:", "req:"] stay
                // two and pass.
                if (RequirementSynchronization.Requirements.Select(r => r.TagPrefix).Distinct().Count() != RequirementSynchronization.Requirements.Count)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.RequirementTagPrefixMustBeUnique, $"'tagPrefix' for requirements must be unique");
                }
            }

            if (AdditionalSteps.Enabled)
            {
                if (AdditionalSteps.Rules == null || AdditionalSteps.Rules.Count == 0)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.AdditionalStepsWithoutRules, $"'rules' in 'additionalSteps' must be specified, except 'enabled' is set to false.");
                }
            }
            // Relies on the preceding block having thrown for a null or empty Rules list; the
            // first rule with a blank Step throws.
            if (AdditionalSteps.Enabled)
            {
                AdditionalSteps.Rules.ForEach(r =>
                {
                    r.CheckConfiguration();
                });
            }
        }
    }
}

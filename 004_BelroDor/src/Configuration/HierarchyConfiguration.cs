using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Configuration
{
    /// <summary>
    /// Type names are kept as strings and matched case-insensitively through
    /// HierarchyConfiguration.IsType.
    /// </summary>
    public static class HierarchyConfigurationType
    {
        /// <summary>
        /// The default of HierarchyConfiguration.Type; CheckConfiguration rejects a hierarchy that
        /// still carries it.
        /// </summary>
        public const string Unspecified = "Unspecified";

        public const string Folders = "Folders";
        public const string FoldersAndFiles = "FoldersAndFiles";
        public const string FoldersAndDocumentNames = "FoldersAndDocumentNames";
        public const string Custom = "Custom";
        public const string Single = "Single";
        public const string Levels = "Levels";
        public const string Tag = "Tag";

        /// <summary>
        /// Holds every named type except Tag.
        /// </summary>
        internal static string[] AdoSupported = { Folders, FoldersAndFiles, FoldersAndDocumentNames, Custom, Single, Levels };
    }

    /// <summary>
    /// Root configuration of a hierarchy. Can be a single Test Plan or Test Suite under a Test Plan.
    /// </summary>
    public class HierarchyRootConfiguration : TestSuiteConfiguration { }

    public class HierarchyConfiguration
    {
        /// <summary>
        /// HierarchiesConfiguration reports repeats of this name with their own message, as
        /// hierarchies left unnamed.
        /// </summary>
        public const string DEFAULT_NAME = "default";

        /// <summary>
        /// The root configuration of the hierarchy. Only used for 'Folders', 'FileName', 'DocumentName', 'Custom' and 'Levels' hierarchies.
        /// </summary>
        public HierarchyRootConfiguration Root { get; set; }

        /// <summary>
        /// The settings for the hierarchy: What to do with Test Suites that are not matching with any spec or feature file.
        /// </summary>
        /// <value>On additional nodes.</value>
        public HierarchyOnAdditionalNodesHandling OnAdditionalNodes { get; set; }

        /// <summary>
        /// The settings for the hierarchy: What to do with orphan scenario TestCaseWorkItems that are not covered by any spec or feature file.
        /// </summary>
        /// <value>On additional nodes.</value>
        public HierarchyOnAdditionalTestCasesHandling OnAdditionalTestCases { get; set; }

        /// <summary>
        /// The condition for the hierarchy. If not specified all spec or feature files are taken into account. (If there are multiple configurations the first with matching condition is used.)
        /// </summary>
        /// <value>The hierarchy condition.</value>
        public string Condition { get; set; }

        /// <summary>
        /// The ustom name for the hierarchy. If not specified "default" is used.
        /// </summary>
        /// <value>The name of the hierarchy.</value>
        public string Name { get; set; } = DEFAULT_NAME;

        /// <summary>
        /// The type of the hierarchy.
        /// </summary>
        /// <value>The type of the hierarchy.</value>
        public string Type { get; set; } = HierarchyConfigurationType.Unspecified;

        /// <summary>
        /// A character sequence that is used to identify folders that have to excluded during hierarchy processing.
        /// </summary>
        public string SkipFolderPrefix { get; set; }

        /// <summary>
        /// The custom nodes for the hierarchy.
        /// </summary>
        public List<CustomNodeConfiguration> Nodes { get; set; } = null;

        /// <summary>
        /// The custom node for the hierarchy.
        /// </summary>
        public NodeConfiguration Node { get; set; } = null;

        /// <summary>
        /// The hierarchy levels. Takes a lists of the level specifications.
        /// </summary>
        public List<HierarchyLevelConfiguration> Levels { get; set; } = null;

        /// <summary>
        /// The tag prefix for the tag-hierarchy level.
        /// </summary>
        public string TagPrefix { get; set; }

        /// <summary>
        /// Set to true to disable the underscore-space transformation for strings extracted from tags in a Tag hierarchy or a Level hierarchy.
        /// </summary>
        public bool? DisableUnderscoreTransformation { get; set; }

        /// <summary>
        /// Ignores case, so "folders" in the file matches Folders. The argument must not be null;
        /// Type may be.
        /// </summary>
        public bool IsType(string type) => type.Equals(Type, StringComparison.InvariantCultureIgnoreCase);

        private void FixEmptyContainers()
        {
        }

        /// <summary>
        /// Validation stops at the first broken rule, so only one error is reported per hierarchy.
        /// The type-specific required settings come first, then settings that belong to other
        /// types.
        /// </summary>
        public void CheckConfiguration(List<ConfigurationWarning> configurationWarnings)
        {
            FixEmptyContainers();

            // Only null or empty fails; a whitespace-only name passes.
            if (string.IsNullOrEmpty(Name))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyNameMissing, $"'name' for hierarchies cannot be set to empty");
            }

            if (string.IsNullOrEmpty(Type) || IsType(HierarchyConfigurationType.Unspecified))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyNameMissing, $"'type' for the hierarchy '{Name}' is not specified.");
            }

            // Root is validated before the missing-root check, so its own errors surface first.
            Root?.CheckConfiguration(true, true);

            // Every type except Single needs a root, Tag included.
            if (!IsType(HierarchyConfigurationType.Single) && Root == null)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyRootMissing, $"'root' for the 'Single' hierarchy '{Name}' has to be specified. Please specify the root node of the hierarchy with 'root/testPlan' (to use the Test Plan as the root) or 'root/testPlan' and 'root/path' (to use a specific Test Suite within the Test Plan as the root).");
            }

            if (IsType(HierarchyConfigurationType.Custom))
            {
                if (Nodes == null || Nodes.Count == 0)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyCustomNodesMissing, $"'nodes' for the 'Custom' hierarchy '{Name}' has to be specified and must contain at least one node.");

                }
                // Each custom node must have a non-blank path.
                Nodes.ForEach(l => l.CheckConfiguration());
            }

            if (IsType(HierarchyConfigurationType.Single))
            {
                if (Node == null)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchySingleNodeMissing, $"'node' for the 'Single' hierarchy '{Name}' has to be specified.");
                }
                
                Node.CheckConfiguration(false, false);

                // Single takes all its settings from node; a root next to it is rejected even
                // though it already passed its own check.
                if (Root != null)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchySingleRootIsSpecified, $"Invalid hierarchy '{Name}': 'root' setting cannot be specified for 'Single' hierarchy. Move all settings from 'root' to 'node' and remove 'root' setting.");
                }
            }

            if (IsType(HierarchyConfigurationType.Levels))
            {
                if (Levels == null || Levels.Count == 0)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyLevelsMissing, $"'levels' for the 'Levels' hierarchy '{Name}' has to be specified and must contain at least one level specification.");

                }
                Levels.ForEach(l => l.CheckConfiguration());
            }

            if (IsType(HierarchyConfigurationType.Tag))
            {
                // Whitespace-only prefixes count as missing, before the character rule is applied.
                if (string.IsNullOrWhiteSpace(TagPrefix))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyTagPrefixMissing, $"'tagPrefix' for the 'Tag' hierarchy '{Name}' has to be specified.");
                }
                if (!BelroDorConfigurationLoader.IsValidTagPrefix(TagPrefix))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyTagPrefixInvalid, $"'tagPrefix' can only contain word characters (letters, numbers, underscore).");
                }
            }

            // The checks from here on reject settings meant for another type. An empty Nodes or
            // Levels list passes, since only Count > 0 fails.
            if (!IsType(HierarchyConfigurationType.Custom) && Nodes?.Count > 0)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyNodesSpecified, $"Invalid hierarchy '{Name}': 'nodes' setting can only be specified for 'Custom' hierarchy.");
            }

            if (!IsType(HierarchyConfigurationType.Single) && Node != null)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyNodeSpecified, $"Invalid hierarchy '{Name}': 'node' setting can only be specified for 'Single' hierarchy.");
            }

            // For other types SkipFolderPrefix fails even when empty, because only null passes.
            if (!(IsType(HierarchyConfigurationType.Folders) || IsType(HierarchyConfigurationType.FoldersAndFiles) || IsType(HierarchyConfigurationType.FoldersAndDocumentNames)) && SkipFolderPrefix != null)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.HierarchySkipFolderPrefixSpecified, $"Invalid hierarchy '{Name}': 'skipFolderPrefix' setting can only be specified for file system based hierarchies ('Folders', 'FoldersAndFiles', 'FoldersAndDocumentNames').");
            }

            if (!IsType(HierarchyConfigurationType.Levels) && Levels?.Count > 0)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyLevelsSpecified, $"Invalid hierarchy '{Name}': 'levels' setting can only be specified for 'Levels' hierarchy.");
            }

            // A blank TagPrefix on a non-Tag hierarchy is tolerated.
            if (!IsType(HierarchyConfigurationType.Tag) && !string.IsNullOrWhiteSpace(TagPrefix))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyTagPrefixSpecified, $"Invalid hierarchy '{Name}': 'tagPrefix' setting can only be specified for 'Tag' hierarchy.");
            }

            if (!(IsType(HierarchyConfigurationType.Tag) || IsType(HierarchyConfigurationType.Levels)))
            {
                // Any explicit value, true or false, counts as specified.
                if (DisableUnderscoreTransformation != null)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyDisableUnderscoreTransformationSpecified, $"Invalid hierarchy '{Name}': 'disableUnderscoreTransformation' setting can only be specified for 'Tag' or 'Levels' hierarchy.");
                }
            }
        }

        public class CustomNodeConfiguration
        {
            /// <summary>
            /// The path expression for the custom node.
            /// </summary>
            public string Path { get; set; }

            /// <summary>
            /// The condition for the custom node. If not specified all spec or feature files are taken into account. (If there are multiple configurations the first with matching condition is used.)
            /// </summary>
            /// <value>The custom node condition.</value>
            public string Condition { get; set; }

            public void CheckConfiguration()
            {
                // Only the path is required; the condition is optional.
                if (string.IsNullOrWhiteSpace(Path))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyCustomNodePathMissing, $"'path' for the 'Custom' hierarchy 'nodes' has to be specified.");

                }
            }
        }

        public class NodeConfiguration : TestSuiteConfiguration { }

        /// <summary>
        /// Default is the first member, so a level that omits onNotMatching gets Default.
        /// </summary>
        public enum OnNotMatchingHandling
        {
            /// <summary>
            /// This option is only used for "Tag" hierarchies. It's equal to 'ignore'.
            /// </summary>
            Default,

            /// <summary>
            /// Ignore files not matching the condition.
            /// </summary>
            Ignore,

            /// <summary>
            /// Names the level with the next level name. This option is only used for "Levels" hierarchies.
            /// </summary>
            SkipLevel,


            /// <summary>
            /// Instead adding the element to the parent, it go through to it grandparent.
            /// </summary>
            IncludeToParent,

            /// <summary>
            /// Uses the custom name specified in the 'nameForNotMatched' configuration setting. This option is only used for "Levels" hierarchies.
            /// </summary>
            CustomName
        }

        public class HierarchyLevelConfiguration
        {
            /// <summary>
            /// CheckConfiguration treats this exact string as "not set" when ConditionalName is
            /// present.
            /// </summary>
            public const string DEFAULT_LEVEL_NAME = "'{1}'";

            /// <summary>
            /// The condition for the level. If not matched the file is either ignored or the level is skipped. Use capture groups within the condition to use them in the names.
            /// </summary>
            public string Condition { get; set; }

            /// <summary>
            /// The name for the level based on a known file name pattern.
            /// Valid file name patterns are: 
            /// - 'Name.featureset',
            /// - 'ParentName/Name.feature',
            /// - 'Feature: Name',
            /// - 'Name',
            /// - any string with embedded capture groups. Use $1, $2, etc. to name the capture groups. Use '{1}' named capture groups to create dynamic names to enable multiple capture groups in a single condition.
            /// If more than one capture group is present you must specify the default name pattern with '{1}', eg. name: "{1} in state $2"
            /// </summary>
            public string Name { get; set; } = DEFAULT_LEVEL_NAME;

            /// <summary>
            /// Contains pairs of condition / name pairs to conditionally select the level name based on feature file conditions. Use capture groups within the conditions.
            /// </summary>
            public Dictionary<string, string> ConditionalName { get; set; }

            /// <summary>
            /// If the condition is not matiching with the file or the name could not be determined we can specify the action to take.
            /// </summary>
            public OnNotMatchingHandling OnNotMatching { get; set; }

            /// <summary>
            /// Only used when 'onNotMatching' is set to 'customName'. Uses the specified name instead the a name specified with 'name'.
            /// </summary>
            public string NameForNotMatching { get; set; }

            /// <summary>
            /// An empty ConditionalName dictionary counts as not specified.
            /// </summary>
            public bool IsConditionalNameSpecified => ConditionalName != null && ConditionalName.Any();

            public void CheckConfiguration()
            {
                if (!IsConditionalNameSpecified)
                {
                    if (string.IsNullOrWhiteSpace(Condition) || !Condition.Contains("*"))
                    {
                        throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyLevelConditionMissingOrInvalid, $"The 'condition' setting of the level specifications must be specified and must contain at least one wildcard ('*').");
                    }
                }

                // The default name already satisfies this, so the rule only fails for a name
                // blanked explicitly.
                if (!IsConditionalNameSpecified && string.IsNullOrWhiteSpace(Name))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyLevelNameMissing, $"The 'name' setting of the level specifications must be specified.");
                }

                // With conditional names, Name must be blank or left at DEFAULT_LEVEL_NAME; any
                // other value counts as a conflict, even an equivalent one.
                if (IsConditionalNameSpecified && !string.IsNullOrWhiteSpace(Name) && Name != DEFAULT_LEVEL_NAME)
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyLevelNameAndConditionalNameSpecified, $"Either 'name' or 'conditionalName' has to be specified for the level specifications, but you cannot specify both.");
                }

                // Only CustomName needs NameForNotMatching; with other handlings a value given
                // there is not checked.
                if (OnNotMatching == OnNotMatchingHandling.CustomName && string.IsNullOrWhiteSpace(NameForNotMatching))
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyLevelNameForNotMatchingMissing, $"The 'nameForNotMatching' setting of the level specifications must be specified when 'onNotMatching' is set to '{OnNotMatchingHandling.CustomName}'.");
                }
            }
        }
    }

    /// <summary>
    /// Stores a list of hierarchy configurations.
    /// </summary>
    public class HierarchiesConfiguration : List<HierarchyConfiguration>
    {
        public void CheckConfiguration(List<ConfigurationWarning> configurationWarnings)
        {
            // Each hierarchy is validated before names are compared, so Name is never null or
            // empty in the grouping below.
            ForEach(hc => hc.CheckConfiguration(configurationWarnings));

            // Names are grouped case-sensitively, unlike IsType, so "Main" and "main" are not
            // treated as repeats.
            var repeatedNames = this
                .GroupBy(c => c.Name)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToArray();

            // Repeats of the default name get a separate message because they mean several
            // hierarchies were left unnamed.
            if (repeatedNames.Contains(HierarchyConfiguration.DEFAULT_NAME))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyNamesNotUnique, $"There are multiple hierarchies without a specified name. Please specify unique names for the hierarchies using the 'name' configuration setting..");
            }

            if (repeatedNames.Any())
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.HierarchyNamesNotUnique, $"Some hierarchies does not have a unique name: {string.Join(", ", repeatedNames)}. Please specify unique names for the hierarchies using the 'name' configuration setting.");
            }
        }
    }
}

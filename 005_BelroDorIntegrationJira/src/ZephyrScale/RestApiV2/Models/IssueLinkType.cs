#nullable disable
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    /// <summary>The link type identifiers supported for <see cref="IssueLink"/>.</summary>
    public enum IssueLinkType
    {
        /// <summary>A Test Case that may cover a Requirement can be linked to it with a "Coverage" link type.</summary>
        COVERAGE,

        /// <summary>An Issue that should be resolved before a Test Case is executed can be linked to the Test Case with the 'Blocks' link type.</summary>
        BLOCKS,

        /// <summary>An Issue may be "Related" to a Test Case, in a generic manner, such as an Issue that triggered the creation of the Test Case, or to an Issue reported because of bad behavior documented in the Test Case.</summary>
        RELATED,
    }
}

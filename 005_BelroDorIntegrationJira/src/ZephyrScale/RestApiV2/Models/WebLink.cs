/*
 * External web link of a test case, giving a description, URL and link type alongside the
 * inherited id and Self.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    public class WebLink : LinkWithNumericId
    {
        public string Description { get; set; }

        public string Url { get; set; }

        public IssueLinkType Type { get; set; }

    }
}

/*
 * Base for V2 references, holding a numeric id plus the Self value of the referenced resource.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    public abstract class LinkWithNumericId
    {
        public long Id { get; set; }
        public string Self { get; set; }
    }
}

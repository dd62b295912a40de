/*
 * Folder reference carrying only the numeric id and Self value it inherits.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    public class FolderLink : LinkWithNumericId
    {
    }
}

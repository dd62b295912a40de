/*
 * Request body holding one ADF-formatted text value as Body.
 */
using BelroDor.Integration.Jira.RestApi.Models.Adf;

namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class AddCommentBody
    {
        public AdfText Body { get; set; }
    }
}

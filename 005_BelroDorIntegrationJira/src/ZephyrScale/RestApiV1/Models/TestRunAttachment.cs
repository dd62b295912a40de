/*
 * Metadata of an uploaded attachment as returned for runs, results and result steps.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class TestRunAttachment
    {
        public int Id { get; set; }

        public string Url { get; set; }

        public string Filename { get; set; }

        public long Filesize { get; set; }

    }
}

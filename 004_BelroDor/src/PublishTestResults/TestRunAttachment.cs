/*
 * A file attached to a test run, with its name, its content as a Base64 string and a description.
 */
namespace BelroDor.PublishTestResults
{
    public class TestRunAttachment
    {
        public string FileName { get; set; }
        public string Base64Content { get; set; }
        public string Description { get; set; }
    }
}

/*
 * Immutable wrapper around an attachment URL; the constructor stores the string as given, without
 * checks.
 */
namespace BelroDor.Integration.TestCaseManagement
{

    public class AttachmentReference
    {
        public string Url { get; }

        public AttachmentReference(string url)
        {
            this.Url = url;
        }
    }
}

/*
 * Describes a test run attachment either by a path to a source file or by inline base64 content.
 * Each constructor sets exactly one of SourceFilePath and Base64Content and leaves the other null.
 */
using BelroDor.IO;

namespace BelroDor.Tasks.PublishTestResults
{
    public class GenericTestRunAttachment
    {
        public string FileName { get; }
        public string AttachmentType { get; }
        public string Base64Content { get; }
        public string SourceFilePath { get; }

        public GenericTestRunAttachment(string sourceFilePath, string attachmentType)
        {
            SourceFilePath = sourceFilePath;
            AttachmentType = attachmentType;
            Base64Content = null;

            FileName = Path.GetFileName(sourceFilePath);
        }

        /// <summary>
        /// In the inline form FileName is taken as given, not derived from a path.
        /// </summary>
        public GenericTestRunAttachment(string fileName, string base64Content, string attachmentType)
        {
            FileName = fileName;
            Base64Content = base64Content;
            AttachmentType = attachmentType;
            SourceFilePath = null;
        }
    }
}

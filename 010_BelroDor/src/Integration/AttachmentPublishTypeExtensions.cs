/*
 * Decides, for a test outcome and the configured attachment publish type, whether file attachments
 * and test output attachments get published. For any outcome other than Failed, both methods
 * return true whatever the setting. For Failed, file attachments need Always or FailedTestsOnly,
 * and test output needs Always.
 */
using BelroDor.Configuration;
using BelroDor.PublishTestResults;

namespace BelroDor.Integration
{
    public static class AttachmentPublishTypeExtensions
    {
        public static bool ShouldPublishFileAttachments(this AttachmentPublishType attachmentPublishType, TestOutcome testOutcome)
        {
            if (testOutcome != TestOutcome.Failed)
            {
                return true;
            }
                
            return attachmentPublishType == AttachmentPublishType.Always || attachmentPublishType == AttachmentPublishType.FailedTestsOnly;
        }
        
        public static bool ShouldPublishTestOutputAttachments(this AttachmentPublishType attachmentPublishType, TestOutcome testOutcome)
        {
            if (testOutcome != TestOutcome.Failed)
            {
                return true;
            }
                
            return attachmentPublishType == AttachmentPublishType.Always;
        }
    }
}

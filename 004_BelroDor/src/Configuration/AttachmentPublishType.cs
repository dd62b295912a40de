namespace BelroDor.Configuration
{
    /// <summary>
    /// Which attachments of test results are published (publishTestResults/publishAttachmentsForPassingTests).
    /// </summary>
    public enum AttachmentPublishType
    {
        Files,
        FailedTestsOnly,
        Always
    }
}

/*
 * Exception carrying ErrorCode.RetryLocalArtifactSynchronization. UpdateLocalArtifactTask throws
 * it after a server lock conflict or when the branch link is dirty.
 */
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class RetryLocalArtifactSynchronizationException : BelroDorException
    {
        public RetryLocalArtifactSynchronizationException() : base(ErrorCode.RetryLocalArtifactSynchronization)
        {
        }
    }
}

/*
 * A BelroDorSkipException subtype for conflict skips. It can be built with or without a message.
 */
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class SkipFromConflictException : BelroDorSkipException
    {
        public SkipFromConflictException()
        {
        }

        public SkipFromConflictException(string message) : base(message)
        {
        }
    }
}

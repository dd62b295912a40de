/*
 * Exception that carries ErrorCode.QuitFromConflict and adds no message or data of its own.
 */
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class QuitFromConflictException : BelroDorException
    {
        public QuitFromConflictException() : base(ErrorCode.QuitFromConflict)
        {
        }
    }
}

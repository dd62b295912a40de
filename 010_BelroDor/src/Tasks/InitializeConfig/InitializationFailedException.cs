/*
 * Exception carrying an ErrorCode, thrown when the configuration wizard cannot finish.
 */
using BelroDor.Utils;

namespace BelroDor.Tasks.InitializeConfig
{
    public class InitializationFailedException : BelroDorException
    {
        public InitializationFailedException(ErrorCode errorCode) : base(errorCode)
        {
        }
    }
}

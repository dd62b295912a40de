/*
 * Signals a skipped step with ErrorCode.Skip. SkipMessage stays "Skipped." unless a message is
 * given; that message then becomes both SkipMessage and the exception message.
 */
namespace BelroDor.Utils
{
    public class BelroDorSkipException : BelroDorException
    {
        public string SkipMessage { get; } = "Skipped.";

        public BelroDorSkipException() : base(ErrorCode.Skip)
        {
        }

        public BelroDorSkipException(string message) : base(ErrorCode.Skip, message)
        {
            SkipMessage = message;
        }
    }
}

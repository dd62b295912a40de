namespace BelroDor.Utils
{
    /// <summary>
    /// For errors that doesn't need the stack trace or can be resolved by the user this exception can be thrown so
    /// the stack trace don't need to go to the console in release version.
    /// </summary>
    public class BelroDorUserErrorException : BelroDorException
    {
        public BelroDorUserErrorException(ErrorCode errorCode) : base(errorCode)
        {
        }
    }
}

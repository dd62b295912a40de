/*
 * Exception for the case where no registered service accepts a ServiceArgs value; it keeps that
 * value in Args for callers.
 */
using BelroDor.Utils;


namespace BelroDor.Plugins
{
    public class BelroDorServiceNotFoundException : BelroDorException
    {
        public ServiceArgs Args { get; }

        public BelroDorServiceNotFoundException(ErrorCode errorCode, string message, ServiceArgs args) : base(errorCode, message)
        {
            Args = args;
        }
    }
}

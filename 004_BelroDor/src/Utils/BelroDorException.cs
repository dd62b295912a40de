/*
 * Exception that carries an ErrorCode next to its message. Every constructor stores the code. The
 * constructors that take an inner exception pass it through FlattenAggregateException, so a
 * single-item AggregateException or a BelroDorWrapperException is unwrapped before it is kept.
 */
using System;

namespace BelroDor.Utils
{
    public class BelroDorException : Exception, IExceptionWithErrorCode
    {
        public ErrorCode ErrorCode { get; }

        public BelroDorException(ErrorCode errorCode)
        {
            ErrorCode = errorCode;
        }

        public BelroDorException(ErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public BelroDorException(ErrorCode errorCode, string message, Exception inner) : base(message, inner?.FlattenAggregateException())
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// The message-only form uses ErrorCode.Unspecified and chains to the three-argument
        /// constructor, so an inner exception passed here is also flattened.
        /// </summary>
        public BelroDorException(string message, Exception inner=null) : this(ErrorCode.Unspecified, message, inner)
        {
        }
    }
}

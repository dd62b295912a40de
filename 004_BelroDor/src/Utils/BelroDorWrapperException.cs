using System;

namespace BelroDor.Utils
{
    /// <summary>
    /// This exception wraps another exception in order to add the caller to the stack trace.
    /// </summary>
    public class BelroDorWrapperException : BelroDorException
    {
        /// <summary>
        /// A null inner exception is rejected, since FlattenAggregateException unwraps this type to
        /// its InnerException.
        /// </summary>
        public BelroDorWrapperException(Exception inner) : base(ErrorCode.Wrapper, "Error", inner ?? throw new ArgumentNullException(nameof(inner)))
        {
        }
    }
}

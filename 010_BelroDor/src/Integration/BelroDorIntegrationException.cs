/*
 * Exception type for integration errors, which carries an ErrorCode through BelroDorException.
 */
using System;
using System.Linq;
using BelroDor.Utils;

namespace BelroDor.Integration
{
    public class BelroDorIntegrationException : BelroDorException
    {
        /// <summary>
        /// Picks the exception to keep. With exactly one inner exception, that one is used
        /// directly; with zero or several, the AggregateException itself is kept.
        /// </summary>
        public BelroDorIntegrationException(ErrorCode errorCode, AggregateException aggregateException)
            : this(errorCode,
                aggregateException.InnerExceptions.Count == 1
                    ? aggregateException.InnerExceptions.First()
                    : aggregateException)
        {
        }

        public BelroDorIntegrationException(ErrorCode errorCode, string message, Exception inner = null)
            : base(errorCode, message, inner)
        {
        }
    }
}

/*
 * Defines the tool's base exception and a wrapper subclass. The two-argument constructor unwraps
 * its inner exception first, so a single-item aggregate or another wrapper is replaced by the
 * exception it carries.
 */
using System;
using System.Runtime.Serialization;

namespace BelroDor.AzureDevOps.Utils
{
    [Serializable]
    public class BelroDorException : Exception
    {
        public BelroDorException() { }
        public BelroDorException(string message) : base(message) { }

        public BelroDorException(string message, Exception inner) : base(message, inner.FlattenAggregateException()) { }

        protected BelroDorException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    public class BelroDorWrapperException : BelroDorException
    {
        /// <summary>
        /// The null check runs only after the base constructor, which passes a null inner through
        /// unchanged.
        /// </summary>
        public BelroDorWrapperException(Exception inner) : base("Error", inner)
        {
            if (inner == null)
                throw new ArgumentNullException(nameof(inner));
        }
    }
}

/*
 * Signals an invalid tag expression; the parsing wrappers catch it and rethrow BelroDorException.
 * The protected constructor supports the serialization that [Serializable] allows.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin.TagExpressions
{
    [Serializable]
    public class TagExpressionException : Exception
    {
        public TagExpressionException(string message) : base(message)
        {
        }

        public TagExpressionException(string message, Exception inner) : base(message, inner)
        {
        }

        protected TagExpressionException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}

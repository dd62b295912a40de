/*
 * Exception type for tag expression errors, with message, inner-exception and serialization
 * constructors; CommaSeparatedTagExpressionParser.ParseExpression catches it.
 */
namespace BelroDor.MTM.Interfaces.TagExpressions
{
    using System;
    using System.Runtime.Serialization;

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
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}

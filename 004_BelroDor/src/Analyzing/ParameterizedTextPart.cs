/*
 * Models a single piece of parameterized text, which is either a literal or a parameter reference,
 * never both and never neither; the constructor enforces this. Equality and hashing compare both
 * fields. ToString writes a parameter as [[name]], so whole texts print in the form that
 * ParameterizedText parses back.
 */
using System;

namespace BelroDor.Analyzing
{
    public class ParameterizedTextPart
    {
        public string ParameterName { get; }

        public string LiteralText { get; }

        /// <summary>
        /// A part with an empty-string name still counts as a parameter.
        /// </summary>
        public bool IsParameter => ParameterName != null;

        public ParameterizedTextPart(string parameterName, string literalText)
        {
            // Both null throws ArgumentNullException and both set throws ArgumentException; an
            // empty string counts as a value.
            if (parameterName == null && literalText == null)
                throw new ArgumentNullException(nameof(parameterName));
            if (parameterName != null && literalText != null)
                throw new ArgumentException("Both 'parameterName' and 'literalText' cannot contain value.", nameof(literalText));
            
            ParameterName = parameterName;
            LiteralText = literalText;
        }

        public static ParameterizedTextPart Parameter(string parameterName) => new ParameterizedTextPart(parameterName, null);

        public static ParameterizedTextPart Literal(string literalText) => new ParameterizedTextPart(null, literalText);

        /// <summary>
        /// E.g. Parameter("a") prints "[[a]]" while Literal("a") prints "a".
        /// </summary>
        public override string ToString() => IsParameter ? "[[" + ParameterName + "]]" : LiteralText;

        protected bool Equals(ParameterizedTextPart other)
        {
            // The unused field is null on both sides, so the comparison reduces to the field that
            // is set.
            return ParameterName == other.ParameterName && LiteralText == other.LiteralText;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ParameterizedTextPart) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (ParameterName != null ? ParameterName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (LiteralText != null ? LiteralText.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}

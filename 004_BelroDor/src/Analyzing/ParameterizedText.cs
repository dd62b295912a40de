/*
 * Holds text as a sequence of literal and parameter parts and parses such text from a string with
 * any parameter regex. Parse walks the matches left to right, emitting the literal gap before each
 * named match and then a parameter part. The constructor guarantees at least one part, which
 * GetHashCode relies on. ToString writes parameters as [[name]], the same form
 * ParseFromToStringFormat reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using BelroDor.Utils;

namespace BelroDor.Analyzing
{
    public class ParameterizedText
    {
        /// <summary>
        /// Compares equal to any text whose only part is an empty literal, such as the result of
        /// parsing null or "".
        /// </summary>
        public static readonly ParameterizedText Empty = new ParameterizedText("");

        public ParameterizedTextPart[] Parts { get; }

        private static readonly Regex ToStringParameterRefRe = new Regex(@"\[\[(?<name>.*?)\]\]");

        /// <summary>
        /// A null string makes the part constructor throw ArgumentNullException.
        /// </summary>
        public ParameterizedText(string literalText) : this(new[]{new ParameterizedTextPart(null, literalText)})
        {
        }

        public ParameterizedText([NotNull] params ParameterizedTextPart[] parts)
        {
            Parts = parts ?? throw new ArgumentNullException(nameof(parts));

            // No parts becomes one empty literal, so Parts[0] always exists.
            if (Parts.Length == 0)
                Parts = new[] { ParameterizedTextPart.Literal("") };
        }

        [NotNull]
        public static ParameterizedText ParseFromToStringFormat(string text)
        {
            return Parse(text, ToStringParameterRefRe);
        }

        /// <summary>
        /// By default the name comes from the "name" group and the parameter starts at the match
        /// index. E.g. with the [[...]] pattern, "Add [[a]] to [[b]]." gives "Add ", a, " to ", b,
        /// ".".
        /// </summary>
        [NotNull]
        public static ParameterizedText Parse(string text, Regex parameterRefRe, Func<Match, (string name, int index)> getParameterName = null, Func<Match, bool> isParameter = null)
        {
            getParameterName = getParameterName ?? (m => (m.Groups["name"].Value, m.Index));

            var parts = new List<ParameterizedTextPart>();

            if (!string.IsNullOrEmpty(text))
            {
                var currentIndex = 0;
                for (Match match = parameterRefRe.Match(text); match.Success; match = match.NextMatch())
                {
                    // A match that is not a parameter stays in the literal text around it.
                    if (isParameter != null && !isParameter(match))
                        continue;

                    var name = getParameterName(match);
                    // A match with an empty name emits nothing and leaves currentIndex unchanged,
                    // so its text ends up in the following literal.
                    if (!string.IsNullOrEmpty(name.name))
                    {
                        if (name.index - currentIndex > 0)
                            parts.Add(ParameterizedTextPart.Literal(text.Substring(currentIndex, name.index - currentIndex)));

                        parts.Add(ParameterizedTextPart.Parameter(name.name));

                        // The next literal starts after the whole match, even when the reported
                        // name index lies inside the match.
                        currentIndex = match.Index + match.Length;
                    }
                }

                // Null or empty text yields no parts here, and the constructor turns that into one
                // empty literal.
                if (currentIndex < text.Length)
                {
                    parts.Add(ParameterizedTextPart.Literal(text.Substring(currentIndex)));
                }
            }

            return new ParameterizedText(parts.ToArray());
        }

        [Pure]
        public ParameterizedText TrimEnd()
        {
            var lastPart = Parts.LastOrDefault();
            if (lastPart == null || lastPart.IsParameter)
                return this;

            // An empty char array makes TrimEnd remove trailing white space.
            var trimmedText = lastPart.LiteralText.TrimEnd(System.Array.Empty<char>());
            if (lastPart.LiteralText == trimmedText)
                return this;

            // A literal that was all white space is dropped, so "Hi [[x]]  " ends with parameter
            // x; if it was the only part, the constructor leaves one empty literal.
            if (string.IsNullOrEmpty(trimmedText))
                return new ParameterizedText(Parts.Take(Parts.Length-1).ToArray());

            // The last part is dropped and a literal holding the trimmed text is added after the
            // remaining parts.
            return new ParameterizedText(Parts.Take(Parts.Length-1).AddAfter(ParameterizedTextPart.Literal(trimmedText)).ToArray());
        }

        public override string ToString()
        {
            return string.Join("", Parts.AsEnumerable());
        }

        protected bool Equals(ParameterizedText other)
        {
            // Texts are equal when their parts are equal pairwise in the same order.
            return Parts.SequenceEqual(other.Parts);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ParameterizedText) obj);
        }

        public override int GetHashCode()
        {
            // Uses only the part count and the first part; equal texts have equal parts, so they
            // hash alike.
            return (Parts.Length * 397) ^ Parts[0].GetHashCode();
        }
    }
}

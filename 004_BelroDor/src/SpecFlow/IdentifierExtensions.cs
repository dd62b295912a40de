using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.SpecFlow
{
    /// <summary>
    /// Turns titles (feature, scenario, folder names) into the identifiers that the SpecFlow and
    /// Reqnroll code-behind generators give the test classes and methods: the words are joined, each
    /// starting with a capital letter ("Add two numbers" gives "AddTwoNumbers").
    /// </summary>
    public static class IdentifierExtensions
    {
        private static readonly Regex WordSeparatorRe = new Regex(@"[^\p{L}\p{Nd}_]+");

        public static string ToIdentifier(this string text)
        {
            var identifier = string.Concat(WordSeparatorRe.Split(text)
                .Where(word => word.Length > 0)
                .Select(word => char.ToUpperInvariant(word[0]) + word.Substring(1)));
            // An identifier cannot start with a digit.
            return identifier.Length > 0 && char.IsDigit(identifier[0]) ? "_" + identifier : identifier;
        }

        public static string ToIdentifierCamelCase(this string text)
        {
            var identifier = text.ToIdentifier();
            return identifier.Length > 0 && char.IsUpper(identifier[0]) ? char.ToLowerInvariant(identifier[0]) + identifier.Substring(1) : identifier;
        }
    }
}

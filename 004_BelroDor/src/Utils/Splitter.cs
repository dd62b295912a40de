using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Utils
{
    /// <summary>
    /// Splits a delimited list in which items may be quoted. Whitespace around unquoted items is
    /// trimmed, and empty items are dropped.
    /// </summary>
    public static class Splitter
    {
        // Info: The own separator character can be used as a part of the value if it is quoted, otherwise it's the separator.
        //  The own quote characters can be used as a part of value if they are not themselves the first characters of the value, otherwise they are quotes.
        //  Quotes content is stored as is - no trimming etc. An unclosed quote is an error.
        public static IEnumerable<string> Split(string value, char separator, char[] quotes = null, Func<char, char> getQuoteEnd = null)
        {
            if (quotes == null)
                quotes = new[] { '\'', '"' };

            int GetEnd(int position)
            {
                var nextSeparatorPosition = value.IndexOf(separator, position);
                // IndexOf returns -1 when there is no further separator, so the item runs to the
                // end of the value.
                if (nextSeparatorPosition < position)
                    return value.Length;

                return nextSeparatorPosition;
            }

            int i = 0;
            while (i < value.Length)
            {
                var c = value[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (quotes.Contains(c))
                {
                    var start = i + 1;
                    var closingQuote = getQuoteEnd?.Invoke(c) ?? c;
                    var end = value.IndexOf(closingQuote, start);
                    // With no closing quote nothing is yielded and the cursor stays on the opening
                    // quote. The check below then throws unless the quote is the last character,
                    // in which case it is skipped silently.
                    if (end >= start)
                    {
                        // Store quotes content as is - no trimming etc.
                        yield return value.Substring(start, end - start);

                        // Move cursor after closing quote.
                        i = end + 1;
                    }

                    // Skip white-spaces.
                    while (i < value.Length && char.IsWhiteSpace(value[i]))
                        i++;

                    if (i < value.Length && value[i] != separator)
                        throw new BelroDorException(ErrorCode.UtilInvalidSplit, $"Unable to split value '{value}' by '{separator}'. The part '{value.Substring(start-1,GetEnd(i)-(start-1))}' contains extra text after quote close.");

                    i++; // Skip the separator.
                    continue;
                }

                // A quote character after the first character of an unquoted item is taken
                // literally, e.g. "it's" stays one item.
                var startPosition = i;
                var end2 = GetEnd(startPosition);
                var result = value.Substring(startPosition, end2-startPosition).Trim();
                if (result.Length > 0)
                    yield return result;
                i = end2; // Set cursor to separator (won't be skipped) or the end of string.
                i++;
            }
        }
    }
}

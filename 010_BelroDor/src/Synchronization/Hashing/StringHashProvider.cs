/*
 * Turns strings, string sequences or key/value dictionaries into MD5-based text hashes, optionally
 * converting lone LF line breaks to CRLF first so both styles hash alike. Both forms hash the
 * UTF-16 bytes of the text: one formats the 16-byte digest as a 32-character hex GUID, the other
 * as a 22-character Base64 variant.
 */
using System;
using System.Collections.Generic;
using BelroDor.Utils;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BelroDor.Synchronization.Hashing
{
    class StringHashProvider
    {
        public static string ComputeHash(IDictionary<string, object> value, bool normalizeLineEndings = true)
        {
            // Each entry becomes "key=value" and the entries are joined with commas, so the hash
            // depends on the order in which the dictionary enumerates.
            return ComputeHash(value.Select(i => string.Format("{0}={1}", i.Key, i.Value)), normalizeLineEndings);
        }

        public static string ComputeHash(IEnumerable<string> value, bool normalizeLineEndings = true) 
        {
            return ComputeHash(string.Join(",", value), normalizeLineEndings);
        }

        public static string ComputeHash(string value, bool normalizeLineEndings = true)
        {
            if (normalizeLineEndings)
                value = NormalizeLineEndings(value);

            using (var crypt = MD5.Create())
            {
                // Encoding.Unicode gives UTF-16 little-endian bytes, so the same text hashes
                // differently here than over UTF-8 bytes.
                byte[] crypto = crypt.ComputeHash(Encoding.Unicode.GetBytes(value));

                // The Guid constructor reorders the first eight bytes, so the "N" hex string is
                // not the digest bytes in plain order, but it is stable for equal input.
                var guid = new Guid(crypto);
                return guid.ToString("N");
            }
        }

        public static string ComputeHashShort(string value, bool normalizeLineEndings = true)
        {
            if (normalizeLineEndings)
                value = NormalizeLineEndings(value);

            using (var crypt = MD5.Create())
            {
                byte[] crypto = crypt.ComputeHash(Encoding.Unicode.GetBytes(value));
                // A 16-byte digest is 24 Base64 characters ending in "=="; the padding is trimmed
                // to 22, and '+' and '/' become '0' and '1'.
                return System.Convert.ToBase64String(crypto).Replace('+', '0').Replace('/', '1').TrimEnd('=');
            }
        }

        private static string NormalizeLineEndings(string value)
        {
            // The lookbehind matches only LF not preceded by CR, so existing CRLF pairs stay
            // unchanged and "a\nb\r\nc" becomes "a\r\nb\r\nc".
            return Regex.Replace(value, @"(?<!\r)\n", "\r\n");
        }

        // diag only:
        internal static string DiagNewLines(string text)
        {
            // Adds a visible "\n" or "\r\n" marker before each real line break. The CRLF pass runs
            // second, so the LFs inserted by the first pass are never preceded by CR and are not
            // matched again.
            text = Regex.Replace(text, @"(?<!\r)\n", @"\n" + "\n");
            text = Regex.Replace(text, @"\r\n", @"\r\n" + "\r\n");
            return text;
        }
    }
}

/*
 * Turns text into fixed-length hash strings using MD5 over the UTF-16 bytes of the input.
 * Dictionaries become "key=value" entries and sequences are joined with commas before they reach
 * the string overload. The short form returns trimmed, path-friendly Base64 and can first unify
 * line endings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.TfsIntegration.Diff
{
    internal class StringHashProvider
    {
        public static string ComputeHash(IDictionary<string, object> value)
        {
            // Entries are hashed in the dictionary's enumeration order, so {a=1, b=2} hashes the
            // text "a=1,b=2".
            return ComputeHash(value.Select(i => $"{i.Key}={i.Value}"));
        }

        public static string ComputeHash(IEnumerable<string> value)
        {
            return ComputeHash(String.Join(",", value));
        }

        public static string ComputeHash(string value)
        {
            using (var md5 = MD5.Create())
            {
                var bytes = Encoding.Unicode.GetBytes(value);
                var retVal = md5.ComputeHash(bytes);
                // "N" gives 32 hex digits, but the Guid constructor reads the first three groups
                // little-endian, so their byte order differs from the raw digest.
                var guid = new Guid(retVal);
                return guid.ToString("N");
            }
        }

        public static string ComputeHashShort(string value, bool normalizeLineEndings = true)
        {
            if (normalizeLineEndings)
                value = NormalizeLineEndings(value);

            using (var md5 = MD5.Create())
            {
                var bytes = Encoding.Unicode.GetBytes(value);
                var retVal = md5.ComputeHash(bytes);
                // The 16 digest bytes give 24 Base64 characters ending in "==", which are trimmed
                // to 22, and '+' and '/' become '0' and '1'.
                return Convert.ToBase64String(retVal).Replace('+', '0').Replace('/', '1').TrimEnd('=');
            }
        }

        private static string NormalizeLineEndings(string value)
        {
            // Only a "\n" not preceded by "\r" is expanded, so "a\nb\r\n" becomes "a\r\nb\r\n" and
            // existing pairs are not doubled.
            return Regex.Replace(value, @"(?<!\r)\n", "\r\n");
        }
    }
}

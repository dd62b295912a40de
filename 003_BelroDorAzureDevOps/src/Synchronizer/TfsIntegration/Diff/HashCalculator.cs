/*
 * Turns a dictionary, a string sequence or one string into a 32-character hex fingerprint.
 * Dictionary entries become "key=value" strings, which are joined with commas, encoded as UTF-16
 * and hashed with MD5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff
{
    class HashCalculator
    {
        public static string CalculateHash(Dictionary<string, object> value)
        {
            return CalculateHash(value.Select(i => $"{i.Key}={i.Value}"));
        }

        public static string CalculateHash(IEnumerable<string> value)
        {
            return CalculateHash(string.Join(",", value));
        }

        public static string CalculateHash(string value)
        {
            using (var md5 = MD5.Create())
            {
                var inputBytes = Encoding.Unicode.GetBytes(value);
                var hash = md5.ComputeHash(inputBytes);
                // The 16-byte MD5 digest exactly fills a Guid, but Guid stores its first three
                // groups little-endian, so the "N" text is not the digest's plain byte-by-byte
                // hex.
                var result = new Guid(hash);
                return result.ToString("N");
            }
        }
    }
}

/*
 * Compares resource labels so that spaces and underscores are treated as equal, using
 * current-culture string equality.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.Parsing
{
    public class ResourceLabelComparer : IEqualityComparer<string>
    {
        public static readonly ResourceLabelComparer Instance = new ResourceLabelComparer();

        /// <summary>
        /// For example, "Login page" and "Login_page" both normalize to "Login_page".
        /// </summary>
        private string Normalize(string value) => value?.Replace(' ', '_');

        public bool Equals(string x, string y)
        {
            return string.Equals(Normalize(x), Normalize(y), StringComparison.CurrentCulture);
        }

        public int GetHashCode(string obj)
        {
            return Normalize(obj).GetHashCode();
        }
    }
}

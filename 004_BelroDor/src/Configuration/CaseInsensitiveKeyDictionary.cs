using System;
using System.Collections.Generic;

namespace BelroDor.Configuration
{
    /// <summary>
    /// A dictionary that can be used when named objects must be retrieved by their name.
    /// The string key is case insensitive.
    /// </summary>
    public class CaseInsensitiveKeyDictionary<TValue> : Dictionary<string, TValue> where TValue : class
    {
        /// <summary>
        /// Keys compare with the invariant culture ignoring case, so "Default" and "default"
        /// address one entry.
        /// </summary>
        public CaseInsensitiveKeyDictionary() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// Throws ArgumentException if the source holds keys that differ only in case.
        /// </summary>
        public CaseInsensitiveKeyDictionary(IDictionary<string, TValue> dictionary) : base(dictionary, StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// A null value leaves any existing entry in place instead of overwriting it.
        /// </summary>
        public void SetIfNotNull(string key, TValue value)
        {
            if (value != null)
            {
                this[key] = value;
            }
        }
    }
}

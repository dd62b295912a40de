/*
 * Equality comparer for artifact labels that treats each space as an underscore, so "Bug Fix" and
 * "Bug_Fix" compare equal and hash alike. Instance is a shared ready-made comparer.
 */
using System;
using System.Collections.Generic;
using BelroDor.Utils;
using BelroDor.Utils.Code;

namespace BelroDor.Parsing
{
    public class ArtifactLabelComparer : IEqualityComparer<string>
    {
        public static readonly ArtifactLabelComparer Instance = new ArtifactLabelComparer();

        private string Normalize(string? value)
        {
            return value?.Replace(' ', '_')!;
        }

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

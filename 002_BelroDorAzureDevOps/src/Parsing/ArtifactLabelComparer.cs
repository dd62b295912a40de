/*
 * Treats artifact labels as equal when they differ only by spaces versus underscores, so "User
 * Story" matches "User_Story". The rest is compared with current-culture rules, and hashing uses
 * the same normalized form so it agrees with Equals.
 */
using System;
using System.Collections.Generic;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Projects;

namespace BelroDor.AzureDevOps.Parsing
{
    public class ArtifactLabelComparer : IEqualityComparer<string>
    {
        public static readonly ArtifactLabelComparer Instance = new ArtifactLabelComparer();

        string Normalize(string value)
        {
            return value?.Replace(' ', '_');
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

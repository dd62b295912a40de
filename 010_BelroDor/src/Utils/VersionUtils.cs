/*
 * Compares two Version values field by field in Major, Minor, Build, Revision order, returning
 * negative, zero or positive.
 */
using System;

namespace BelroDor.Utils;

public static class VersionUtils
{
    public static int CompareVersions(Version v1, Version v2)
    {
        int comparison;
        comparison = v1.Major.CompareTo(v2.Major);
        if (comparison != 0) return comparison;

        comparison = v1.Minor.CompareTo(v2.Minor);
        if (comparison != 0) return comparison;

        // An undefined build or revision (-1) counts as 0, so 1.2 compares equal to 1.2.0.0.
        var build1 = v1.Build < 0 ? 0 : v1.Build;
        var build2 = v2.Build < 0 ? 0 : v2.Build;
        comparison = build1.CompareTo(build2);
        if (comparison != 0) return comparison;

        var revision1 = v1.Revision < 0 ? 0 : v1.Revision;
        var revision2 = v2.Revision < 0 ? 0 : v2.Revision;
        return revision1.CompareTo(revision2);
    }
}

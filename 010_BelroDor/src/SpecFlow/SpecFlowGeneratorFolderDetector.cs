/*
 * Finds the SpecFlow generator "tools" folder for a synchronization run. It first searches for a
 * local "packages" folder above the configured base folder, and only then looks in the user's
 * global NuGet cache. In each place, candidate package folders are matched by a name pattern and
 * must contain a "tools" subfolder. The candidate with the highest version wins. A result from the
 * global cache also raises a warning, because it may not match the project's SpecFlow version.
 */
using BelroDor.Tracing;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.Integration.Services;
using BelroDor.TestSystem;
using BelroDor.Utils;

namespace BelroDor.SpecFlow
{
    public static class SpecFlowGeneratorFolderDetector
    {
        public static string DetectSpecFlowGeneratorFolder(SyncSettings settings, BelroDorTracer tracer)
        {
            // Returns null when neither location yields a package.
            return DetectSpecFlowPackageInLocalPackagesFolder(settings, tracer)
                ?? DetectSpecFlowPackageInGlobalPackagesFolder(settings, tracer);
        }

        private static string DetectSpecFlowPackageInLocalPackagesFolder(SyncSettings settings, BelroDorTracer tracer)
        {
            // A null result means no "packages" folder was found in the levels checked, so the
            // global cache is tried next.
            var packagesFolder = FindPackagesFolder(settings.BaseFolder);
            if (packagesFolder == null)
                return null;
            
            tracer.LogVerbose($"Detected local packages folder at {packagesFolder}");
            var specFlowPackages = FindLocalSpecFlowPackages(packagesFolder);
            return ChooseMostRecentPackage(tracer, specFlowPackages, packagesFolder);
        }

        private static string DetectSpecFlowPackageInGlobalPackagesFolder(SyncSettings settings, BelroDorTracer tracer)
        {
            // Builds the path as <user profile>/.nuget/packages.
            var packagesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            if (!Directory.Exists(packagesFolder))
                return null;
            tracer.LogVerbose($"Detected global packages folder at {packagesFolder}");
            var specFlowPackages = FindGlobalSpecFlow2Packages(packagesFolder);
            var specFlowPackage = ChooseMostRecentPackage(tracer, specFlowPackages, packagesFolder);
            if (specFlowPackage != null)
            {
                tracer.TraceWarning(WarningCode.SpecFlowGeneratorDetectedFromGlobalPackagesFolder, $"SpecFlow generator was detected from the global packages folder by choosing the most recent installed version at '{specFlowPackage}'. If the project uses an older version of SpecFlow the project might not compile. Set the 'specFlow/specFlowGeneratorFolder' setting in the configuration file to the exact generator path to avoid using the recent version.");
            }

            return specFlowPackage;
        }

        private static string ChooseMostRecentPackage(BelroDorTracer tracer, string[] specFlowPackages, string packagesFolder)
        {
            // An empty candidate list returns null, which lets the caller fall back to the next
            // location.
            if (specFlowPackages.Length == 0)
            {
                tracer.LogVerbose($"No suitable SpecFlow package found at '{packagesFolder}'");
                return null;
            }

            // Packages are sorted by the version in the folder name, so that the last one is the
            // most recent version.
            specFlowPackages = specFlowPackages.OrderBy(GetPackageVersion).ThenBy(p => p, StringComparer.Ordinal).ToArray();
            tracer.LogVerbose("Detected SpecFlow packages: " + string.Join(", ", specFlowPackages));
            // The returned path is the chosen package folder with "tools" appended. For example,
            // ".../SpecFlow.2.4.1" becomes ".../SpecFlow.2.4.1/tools".
            return Path.Combine(specFlowPackages.Last(), "tools");
        }

        private static Version GetPackageVersion(string packageFolder)
        {
            // Takes the first three-part number in the folder name. For example, "SpecFlow.2.10.0"
            // yields 2.10.0. Because Version compares numerically, this sorts after 2.9.0, which a
            // plain string sort would not do.
            var match = Regex.Match(Path.GetFileName(packageFolder), @"\d+\.\d+\.\d+");
            // A name without a three-part number, or one that fails to parse, gets 0.0 and so
            // sorts before every real version.
            return match.Success && Version.TryParse(match.Value, out var version) ? version : new Version(0, 0);
        }

        private static string[] FindLocalSpecFlowPackages(string packagesFolder)
        {
            // The path must end in a separator, then "SpecFlow." and a digit, matched
            // case-insensitively. "specflow.2.4.1" matches, but
            // "SpecFlow.Tools.MsBuild.Generation.3.0.0" does not.
            var re = new Regex(@"[\\\/]SpecFlow\.\d+\.\d+\.\d+[^\\\/]*$", RegexOptions.IgnoreCase);
            return Directory.GetDirectories(packagesFolder)
                .Where(f => re.Match(f).Success && Directory.Exists(Path.Combine(f, "tools")))
                .ToArray();
        }

        private static string[] FindGlobalSpecFlow2Packages(string packagesFolder)
        {
            var specFlowRootFolder = Path.Combine(packagesFolder, "specflow");
            if (!Directory.Exists(specFlowRootFolder))
                return new string[0];

            // Only subfolders of "specflow" whose names start with "2." are accepted. For example,
            // "2.4.1" is kept and "3.0.220" is skipped.
            var re = new Regex(@"[\\\/]2\.\d+\.\d+[^\\\/]*$", RegexOptions.IgnoreCase);
            return Directory.GetDirectories(specFlowRootFolder)
                .Where(f => re.Match(f).Success && Directory.Exists(Path.Combine(f, "tools")))
                .ToArray();
        }

        private static string FindPackagesFolder(string folder)
        {
            // The loop limit is fixed from the separators in the original string and is not
            // recounted after climbing. For "C:\a\b\c" there are 3 separators, so only
            // "C:\a\b\c\packages" and "C:\a\b\packages" are checked.
            var folderLevels = folder.Count(c => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar);
            for (int i = 0; i < folderLevels - 1; i++)
            {
                var packagesFolder = Path.Combine(folder, "packages");
                if (Directory.Exists(packagesFolder))
                    return packagesFolder;

                // Moves up one level and normalizes the path before the next check.
                folder = Path.GetFullPath(Path.Combine(folder, ".."));
            }

            return null;
        }
    }
}

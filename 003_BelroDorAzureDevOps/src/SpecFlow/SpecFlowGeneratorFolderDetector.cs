/*
 * Finds the 'tools' folder of a SpecFlow NuGet package to use as the generator folder. A local
 * 'packages' folder, found by walking up from the base folder, is searched first for package
 * folders named SpecFlow.x.y.z. Only when that gives nothing is the user's global NuGet packages
 * folder searched, where only 2.x versions under 'specflow' are considered. In both places the
 * package with the highest version wins, and null is returned when neither place has a match.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.SpecFlow
{
    public static class SpecFlowGeneratorFolderDetector
    {
        public static string DetectSpecFlowGeneratorFolder(SyncSettings settings, BelroDorTracer tracer)
        {
            return DetectSpecFlowPackageInLocalPackagesFolder(settings, tracer) ??
                   DetectSpecFlowPackageInGlobalPackagesFolder(settings, tracer);
        }

        private static string DetectSpecFlowPackageInLocalPackagesFolder(SyncSettings settings, BelroDorTracer tracer)
        {
            var packagesFolder = FindPackagesFolder(settings.BaseFolder);
            // When no packages folder is found above the base folder, nothing is logged here and
            // the global folder is tried next.
            if (packagesFolder == null) return null;

            tracer.LogVerbose($"Detected local packages folder at {packagesFolder}");

            string[] specFlowPackages = FindLocalSpecFlowPackages(packagesFolder);

            return ChooseMostRecentPackage(tracer, specFlowPackages, packagesFolder);
        }

        private static string DetectSpecFlowPackageInGlobalPackagesFolder(SyncSettings settings, BelroDorTracer tracer)
        {
            string packagesFolder =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            if (!Directory.Exists(packagesFolder))
                return null;

            tracer.LogVerbose($"Detected global packages folder at {packagesFolder}");

            string[] specFlowPackages = FindGlobalSpecFlow2Packages(packagesFolder);
            // The highest installed 2.x version is chosen, which need not be the version the
            // project references; the warning below points to the setting that pins the exact
            // folder.
            string specflowGeneratorFolder = ChooseMostRecentPackage(tracer, specFlowPackages, packagesFolder);
            if (specflowGeneratorFolder != null)
                tracer.TraceWarning(
                    $"SpecFlow generator was detected from the global packages folder by choosing the most recent installed version at '{specflowGeneratorFolder}'. " +
                    "If the project uses an older version of SpecFlow the project might not compile. " +
                    "Set the 'specFlow/specFlowGeneratorFolder' setting in the configuration file to the exact generator path to avoid using the recent version.");
            return specflowGeneratorFolder;
        }

        private static string ChooseMostRecentPackage(BelroDorTracer tracer, string[] specFlowPackages, string packagesFolder)
        {
            // An empty array logs that nothing suitable was found and returns null. Folders with
            // equal versions are ordered by path, so the result does not depend on the order of
            // the directory listing.
            if (specFlowPackages.Length > 0)
            {
                // After sorting by version number, the last entry is taken as the most recent, and its
                // "tools" subfolder is returned.
                specFlowPackages = specFlowPackages.OrderBy(p => GetPackageVersion(p)).ThenBy(p => p).ToArray();
                tracer.LogVerbose($"Detected SpecFlow packages: {string.Join(", ", specFlowPackages)}");
                string specflowGeneratorFolder = Path.Combine(specFlowPackages.Last(), "tools");
                return specflowGeneratorFolder;
            }
            else
            {
                tracer.LogVerbose($"No suitable SpecFlow package found at '{packagesFolder}'");
                return null;
            }
        }

        /// <summary>
        /// Reads the first three dot-separated numbers in the folder name, so 'SpecFlow.3.1.86'
        /// gives 3.1.86; a name without them counts as 0.0.0 and sorts first. Comparing Version
        /// objects rather than strings ranks 2.10.0 above 2.9.0.
        /// </summary>
        private static Version GetPackageVersion(string packageFolder)
        {
            var match = Regex.Match(Path.GetFileName(packageFolder), @"(\d+)\.(\d+)\.(\d+)");
            if (!match.Success)
                return new Version(0, 0, 0);
            return new Version(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value),
                int.Parse(match.Groups[3].Value));
        }

        private static string[] FindLocalSpecFlowPackages(string packagesFolder)
        {
            // Matches the last path segment case-insensitively, so 'SpecFlow.2.3.2' and
            // 'specflow.3.0.220-beta' qualify but 'SpecFlow.Tools.MsBuild.Generation.3.0.0' does
            // not. The folder must also contain 'tools'.
            var packageMatchRe = new Regex(@"[\\\/]SpecFlow\.\d+\.\d+\.\d+[^\\\/]*$", RegexOptions.IgnoreCase);
            string[] specFlowPackages = Directory.GetDirectories(packagesFolder)
                .Where(f => packageMatchRe.Match(f).Success &&
                            Directory.Exists(Path.Combine(f, "tools")))
                .ToArray();
            return specFlowPackages;
        }

        private static string[] FindGlobalSpecFlow2Packages(string packagesFolder)
        {
            string specFlowDir = Path.Combine(packagesFolder, "specflow");
            if (!Directory.Exists(specFlowDir))
                return new string[0];

            // In the global folder, package versions are subfolders of 'specflow', so the pattern
            // matches names starting with 2.x.y, such as '2.4.1', and skips 3.x folders.
            var packageMatchRe = new Regex(@"[\\\/]2\.\d+\.\d+[^\\\/]*$", RegexOptions.IgnoreCase);
            string[] packages = Directory.GetDirectories(specFlowDir)
                .Where(f => packageMatchRe.Match(f).Success &&
                            Directory.Exists(Path.Combine(f, "tools")))
                .ToArray();
            return packages;
        }

        /// <summary>
        /// Looks for a 'packages' subfolder in the folder and then in each parent, for one level
        /// fewer than the number of separators in the starting path. For example, 'C:\src\app\proj'
        /// has three separators, so 'C:\src\app\proj\packages' and 'C:\src\app\packages' are
        /// checked before the walk stops.
        /// </summary>
        private static string FindPackagesFolder(string folder)
        {
            int folderDepth = folder.Count(c =>
                c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar);
            for (var i = 0; i < folderDepth - 1; i++)
            {
                string packagesFolder = Path.Combine(folder, "packages");
                if (Directory.Exists(packagesFolder))
                    return packagesFolder;
                folder = Path.GetFullPath(Path.Combine(folder, ".."));
            }

            return null;
        }
    }
}

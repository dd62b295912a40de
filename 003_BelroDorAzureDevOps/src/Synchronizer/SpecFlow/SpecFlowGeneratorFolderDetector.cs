/*
 * Finds a SpecFlow generator 'tools' folder when none is configured. It first walks up from the
 * base folder looking for a local 'packages' folder with SpecFlow.x.y.z package directories. If
 * that finds nothing it falls back to the user's global NuGet cache, where only 2.x versions under
 * 'specflow' are considered and a warning is traced. In both places only candidates that have a
 * 'tools' subfolder count, and the highest numeric version wins. Null means nothing suitable was
 * found.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.SpecFlow
{
    public static class SpecFlowGeneratorFolderDetector
    {
        /// <summary>
        /// The global search runs only when the local search returns null.
        /// </summary>
        public static string DetectSpecFlowGeneratorFolder(SyncSettings settings, BelroDorTracer tracer)
        {
            return DetectSpecFlowPackageInLocalPackagesFolder(settings, tracer) ??
                   DetectSpecFlowPackageInGlobalPackagesFolder(settings, tracer);
        }

        private static string DetectSpecFlowPackageInLocalPackagesFolder(SyncSettings settings, BelroDorTracer tracer)
        {
            var packagesFolder = FindPackagesFolder(settings.BaseFolder);
            if (packagesFolder == null)
                return null;
            tracer.LogDebug("Detected local packages folder at " + packagesFolder);

            var specFlowPackages = FindLocalSpecFlowPackages(packagesFolder);
            return ChooseMostRecentPackage(tracer, specFlowPackages, packagesFolder);
        }

        private static string DetectSpecFlowPackageInGlobalPackagesFolder(SyncSettings settings, BelroDorTracer tracer)
        {
            // The global cache is assumed to be at '.nuget/packages' under the user profile.
            var packagesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".nuget", "packages");
            if (!Directory.Exists(packagesFolder))
                return null;
            tracer.LogDebug("Detected global packages folder at " + packagesFolder);

            // Only 2.x versions are looked for here, so other major versions in the global cache
            // are never picked.
            var specFlowPackages = FindGlobalSpecFlow2Packages(packagesFolder);
            var path = ChooseMostRecentPackage(tracer, specFlowPackages, packagesFolder);
            // Warns because the newest installed version may differ from the one the project
            // references.
            if (path != null)
                tracer.TraceWarning("SpecFlow generator was detected from the global packages folder by choosing the most recent installed version at '" + path + "'. If the project uses an older version of SpecFlow the project might not compile. Set the 'specFlow/specFlowGeneratorFolder' setting in the configuration file to the exact generator path to avoid using the recent version.");

            return path;
        }

        /// <summary>
        /// Returns the "tools" subfolder of the last path after a version sort, or null when
        /// nothing matched.
        /// </summary>
        private static string ChooseMostRecentPackage(BelroDorTracer tracer, string[] specFlowPackages, string packagesFolder)
        {
            if (specFlowPackages.Length == 0)
            {
                tracer.LogDebug("No suitable SpecFlow package found at '" + packagesFolder + "'");
                return null;
            }
            
            // Sorted by the numeric version in the folder name, so "SpecFlow.2.10.0" sorts after
            // "SpecFlow.2.9.0"; equal versions fall back to a string sort.
            specFlowPackages = specFlowPackages.OrderBy(GetPackageVersion).ThenBy(p => p, StringComparer.Ordinal).ToArray();
            tracer.LogDebug("Detected SpecFlow packages: " + string.Join(", ", specFlowPackages));
            // After the ascending sort, Last() is the highest version.
            return Path.Combine(specFlowPackages.Last(), "tools");
        }

        private static Version GetPackageVersion(string packageFolder)
        {
            // Reads the first x.y.z in the folder name, so 'SpecFlow.2.3.2-preview' sorts as
            // 2.3.2. Names without such a version sort first as 0.0.
            var match = Regex.Match(Path.GetFileName(packageFolder), @"\d+\.\d+\.\d+");
            Version version;
            return match.Success && Version.TryParse(match.Value, out version) ? version : new Version(0, 0);
        }

        private static string[] FindLocalSpecFlowPackages(string packagesFolder)
        {
            // Matches the last path segment 'SpecFlow.' followed by a three-part version and any
            // suffix, ignoring case.
            var re = new Regex(@"[\\\/]SpecFlow\.\d+\.\d+\.\d+[^\\\/]*$", RegexOptions.IgnoreCase);
            var localSpecFlowPackages = Directory.GetDirectories(packagesFolder)
                .Where(f => re.Match(f).Success && Directory.Exists(Path.Combine(f, "tools"))).ToArray();
            return localSpecFlowPackages;
        }

        private static string[] FindGlobalSpecFlow2Packages(string packagesFolder)
        {
            string specFlowNuGetPackageHomeFolder = Path.Combine(packagesFolder, "specflow");
            if (!Directory.Exists(specFlowNuGetPackageHomeFolder))
                return new string[0];

            // In the global cache the version is the folder name itself, so only segments starting
            // with '2.' match.
            var re = new Regex(@"[\\\/]2\.\d+\.\d+[^\\\/]*$", RegexOptions.IgnoreCase);
            var globalSpecFlowPackages = Directory.GetDirectories(specFlowNuGetPackageHomeFolder)
                .Where(f => re.Match(f).Success && Directory.Exists(Path.Combine(f, "tools"))).ToArray();
            return globalSpecFlowPackages;
        }

        /// <summary>
        /// Walks up from the given folder, returning the first 'packages' child that exists.
        /// </summary>
        private static string FindPackagesFolder(string folder)
        {
            // limit the folder search to single folder so as not to reach the root FS directory and use a super-slow IO-call
            int baseDirectoryDepth = folder.Count(c => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar);
            // The separator count limits how far the search climbs. For 'C:\a\b\c' there are 3
            // separators, so 2 levels are checked: 'C:\a\b\c\packages' and 'C:\a\b\packages'.
            // Paths with one separator or fewer are not searched at all.
            int searchHeight = baseDirectoryDepth - 1;
            for (int i = 0; i < searchHeight; i++)
            {
                var packagesFolder = Path.Combine(folder, "packages");
                if (Directory.Exists(packagesFolder))
                    return packagesFolder;
                
                // Normalizes '..' so that the next iteration combines onto the real parent path.
                folder = Path.GetFullPath(Path.Combine(folder, ".."));
            }

            return null;
        }
    }
}

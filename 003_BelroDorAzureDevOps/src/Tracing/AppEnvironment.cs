using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.Tracing
{
    public static class AppEnvironment
    {
        public enum ExecutionModes
        {
            Unknown,
            Interactive,
            Pipeline,
            Script
        }

        public enum BuildServers
        {
            Unknown,
            AzureDevOps,
            Bamboo,
            Buildkite,
            BitbucketPipelines,
            CircleCI,
            CodeShip,
            GitHubActions,
            Gitlab,
            GoCD,
            Jenkins,
            TeamCity,
            TravisCI,
            AWSCodeBuild,
            SemaphoreCI,
            DroneCI,
            Heroku,
            AppveyorCI
        }

        /// <summary>
        /// Product version of the file that holds the assembly defining Uri, read once at type
        /// initialization.
        /// </summary>
        public static string DotNetFullVersion { get; } = FileVersionInfo.GetVersionInfo(typeof(Uri).Assembly.Location).ProductVersion;
        /// <summary>
        /// Computed once from ClrVersion at type initialization and settable afterwards; with
        /// Environment.Version 4.0.30319.42000 it starts as CLR4.0.30319.42000.
        /// </summary>
        public static string DotNetRuntimeIdentifier { get; set; } = "CLR" + ClrVersion;
        public static string ClrVersion => Environment.Version.ToString();
        public static string ProcessArchitecture => RuntimeInformation.ProcessArchitecture.ToString();
        public static string DotNetFrameworkDescription => RuntimeInformation.FrameworkDescription;
        public static string OsDescription => RuntimeInformation.OSDescription;
        public static string ProductName { get; }
        public static string ProductId { get; internal set; }
        public static string ProductVersion { get; }
        public static string ProductCopyright { get; }

        public static DateTime? ProductReleaseDate { get; }

        public static BuildServers? BuildServer { get; }
        public static ExecutionModes ExecutionMode { get; }

        public static bool IsRunningInDockerContainer { get; }

        /// <summary>
        /// Lazy defers producing the client id until ClientId is first read and then computes it
        /// only once; while no accessor is assigned, ClientId is null.
        /// </summary>
        public static Lazy<string> ClientIdAccessor { get; set; }
        public static string ClientId => ClientIdAccessor?.Value;
        public static string RequestBy { get; }

        static AppEnvironment()
        {
            // GetEntryAssembly can return null, for example when the process was started from
            // unmanaged code, so the executing assembly supplies the product metadata instead.
            var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            // A missing attribute leaves the matching property null rather than throwing.
            ProductName = entryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            ProductVersion = entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            var copyright = entryAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
            // Passed by ref so the date token is removed from the text before it is stored as
            // ProductCopyright.
            ProductReleaseDate = GetReleaseDate(ref copyright);
            ProductCopyright = copyright;

            ProductId = "BelroDor.AzureDevOps";
            // BuildServer must be assigned before ExecutionMode and RequestBy, since both read it.
            BuildServer = DetectBuildServer();
            // A detected build server always means Pipeline mode; otherwise the console check
            // decides between Interactive and Script.
            ExecutionMode = BuildServer != null ? ExecutionModes.Pipeline : ConsoleCapabilities.IsInteractiveMode() ? ExecutionModes.Interactive : ExecutionModes.Script;
            IsRunningInDockerContainer = GetIsDotNetRunningInContainer();
            RequestBy = GetRequestBy();
        }
        
        public static string GetAppEnvironmentSummary()
        {
            // Reads the on-demand properties on every call, so a reassigned
            // DotNetRuntimeIdentifier appears in later summaries.
            return $"OS: {OsDescription}; .NET: {DotNetFrameworkDescription} ({ProcessArchitecture}, {DotNetFullVersion}); Runtime: {DotNetRuntimeIdentifier}; CLR: {ClrVersion}; Mode: {ExecutionMode}";
        }

        private static DateTime? GetReleaseDate(ref string copyright)
        {
            // Looks for a parenthesized yyyy-MM-dd token anywhere in the text and uses the first
            // match.
            var dateMatch = Regex.Match(copyright, @"\((?<date>\d{4}\-\d{2}\-\d{2})\)");
            if (!dateMatch.Success)
                return null;
            if (!DateTime.TryParseExact(dateMatch.Groups["date"].Value, "yyyy-MM-dd", null, DateTimeStyles.None, out DateTime releaseDate))
                return null;
            // Removes every occurrence of the matched token and trims the leftover whitespace, so
            // text ending in " (yyyy-MM-dd)" keeps only the part before it.
            copyright = copyright.Replace(dateMatch.Value, "").Trim();
            return releaseDate;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins, so if variables of two servers are
        /// both present, the earlier check decides. Some servers are recognized merely by a
        /// variable being set, others only when it equals true in any letter case.
        /// </summary>
        private static BuildServers? DetectBuildServer()
        {
            try
            {
                if (Environment.GetEnvironmentVariable("SYSTEM_TEAMPROJECT") != null)
                    return BuildServers.AzureDevOps;

                if (Environment.GetEnvironmentVariable("JENKINS_URL") != null)
                    return BuildServers.Jenkins;

                if ("true".Equals(Environment.GetEnvironmentVariable("TRAVIS"), StringComparison.InvariantCultureIgnoreCase))
                    return BuildServers.TravisCI;

                if ("true".Equals(Environment.GetEnvironmentVariable("CODEBUILD_CI"), StringComparison.InvariantCultureIgnoreCase))
                    return BuildServers.AWSCodeBuild;

                if ("true".Equals(Environment.GetEnvironmentVariable("CIRCLECI"), StringComparison.InvariantCultureIgnoreCase))
                    return BuildServers.CircleCI;

                if ("true".Equals(Environment.GetEnvironmentVariable("SEMAPHORE"), StringComparison.InvariantCultureIgnoreCase))
                    return BuildServers.SemaphoreCI;

                if ("true".Equals(Environment.GetEnvironmentVariable("DRONE"), StringComparison.InvariantCultureIgnoreCase))
                    return BuildServers.DroneCI;

                if (Environment.GetEnvironmentVariable("HEROKU_TEST_RUN_BRANCH") != null)
                    return BuildServers.Heroku;

                if ("true".Equals(Environment.GetEnvironmentVariable("APPVEYOR"), StringComparison.InvariantCultureIgnoreCase))
                    return BuildServers.AppveyorCI;

                if (Environment.GetEnvironmentVariable("GITLAB_CI") != null)
                    return BuildServers.Gitlab;

                if ("true".Equals(Environment.GetEnvironmentVariable("GITHUB_ACTIONS"), StringComparison.InvariantCultureIgnoreCase))
                    return BuildServers.GitHubActions;

                if (Environment.GetEnvironmentVariable("BITBUCKET_BUILD_NUMBER") != null)
                    return BuildServers.BitbucketPipelines;

                if (Environment.GetEnvironmentVariable("bamboo_build_working_directory") != null)
                    return BuildServers.Bamboo;

                if (Environment.GetEnvironmentVariable("BUILDKITE") != null)
                    return BuildServers.Buildkite;

                if (Environment.GetEnvironmentVariable("TEAMCITY_VERSION") != null)
                    return BuildServers.TeamCity;

                if (Environment.GetEnvironmentVariable("GO_SERVER_URL") != null)
                    return BuildServers.GoCD;

                // CodeShip is recognized by the value of CI_NAME rather than by a dedicated
                // variable.
                if ("CodeShip".Equals(Environment.GetEnvironmentVariable("CI_NAME"), StringComparison.InvariantCultureIgnoreCase))
                    return BuildServers.CodeShip;

                return null;
            }
            catch (Exception)
            {
                // Any failure while reading the environment counts as no build server instead of
                // breaking type initialization.
                return null;
            }
        }

        private static bool GetIsDotNetRunningInContainer()
        {
            var dotnetInContainerEnvvar = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER");
            // Accepts true in any letter case, or 1; any other value, or an unset variable, yields
            // false.
            return dotnetInContainerEnvvar != null && ("true".Equals(dotnetInContainerEnvvar, StringComparison.InvariantCultureIgnoreCase) || "1".Equals(dotnetInContainerEnvvar, StringComparison.InvariantCultureIgnoreCase));
        }

        private static string GetRequestBy()
        {
            var currentUser = Environment.UserName;
            // On Azure DevOps the requester id from the pipeline variable replaces the local
            // account name, which is used only when that variable is unset.
            if (BuildServer == BuildServers.AzureDevOps)
                return Environment.GetEnvironmentVariable("BUILD_REQUESTEDFORID") ?? currentUser;

            return currentUser;
        }
    }
}
